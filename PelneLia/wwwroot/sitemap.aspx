<%@ Page Language="C#" %><%-- The titles of the site map's pages that this client may see, one a line (ApplicationSiteMapProvider trims by device). --%><%
Response.ContentType = "text/plain";
foreach (SiteMapNode node in SiteMap.RootNode.ChildNodes)
    Response.Write(node.Title + "\n");
%>

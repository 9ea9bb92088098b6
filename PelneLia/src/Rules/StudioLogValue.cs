namespace PelneLia.Rules {

    /// <summary>
    /// A named value of a studio log entry.
    /// </summary>
    public class StudioLogValue {

        public string Name { get; set; }

        public string Value { get; set; }
    }
}

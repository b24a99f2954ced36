namespace ElveVel.Executor.Core
{
    /// <summary>
    /// One edit of a perturb-assembly request: a part dimension (named in the component document
    /// at DocumentPath, optionally in one configuration) or the dimension of an assembly mate,
    /// set to ValueSi (metres or radians).
    /// </summary>
    public sealed class AssemblyPerturbEdit
    {
        public string Id;
        /// <summary>"part_dimension" or "mate_dimension".</summary>
        public string Kind;
        public string DocumentPath;     // part_dimension
        public string Configuration;    // part_dimension; null: the document's active configuration
        public string Dimension;        // part_dimension: the full dimension name
        public string Mate;             // mate_dimension: the mate feature's name
        public double ValueSi;
    }
}

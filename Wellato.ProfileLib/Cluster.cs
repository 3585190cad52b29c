namespace Wellato.ProfileLib
{
    /// <summary>
    /// A guest cluster (segment) of the property's set, and whether this guest is in it.
    /// </summary>
    public class Cluster
    {
        public int Id { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }

        public string Desc { get; set; }

        public bool Included { get; set; }
    }
}

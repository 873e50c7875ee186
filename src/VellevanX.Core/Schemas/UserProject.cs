/*
 * XmlSerializer shapes for a project document rooted at <project>, with its preferences, cover
 * type and sections, plus a pricing shape. Cover styles are attributes, and sections sit as
 * repeated <section> elements directly inside <sections>.
 */
using System.Xml.Serialization;

namespace VellevanX.Core.Schemas.UserProject
{
    /// <summary>A project's XML as it is stored with its UserProjects row.</summary>
    [XmlRoot("project")]
    public class Project
    {
        public string name { get; set; }
        public ProjectPreferences preferences { get; set; }
        public ProjectSections sections { get; set; }
    }

    public class ProjectPreferences
    {
        public ProjectCoverType coverType { get; set; }
    }

    public class ProjectCoverType
    {
        [XmlAttribute] public string hard { get; set; }
        [XmlAttribute] public string soft { get; set; }
        [XmlAttribute] public bool eBook { get; set; }
        /// <summary>
        /// Follows XmlSerializer's "Specified" pattern: when false the eBook attribute is not
        /// written, and on reading it is set when the attribute is present.
        /// </summary>
        [XmlIgnore] public bool eBookSpecified { get; set; }
    }

    public class ProjectSections
    {
        /// <summary>
        /// With no wrapper element, a &lt;sections&gt; that has no &lt;section&gt; children
        /// deserializes to a null array, which ProjectUpdater treats as empty.
        /// </summary>
        [XmlElement("section")] public t_section[] section { get; set; }
    }

    public class t_section
    {
        [XmlAttribute] public int type { get; set; }
        [XmlAttribute] public string id { get; set; }
        [XmlAttribute] public string title { get; set; }
    }

    /// <summary>A store book's prices for each cover style.</summary>
    public class pricing
    {
        public string storeID { get; set; }
        public float hardCover { get; set; }
        public float softCover { get; set; }
        public float eBook { get; set; }
    }
}

using System.Xml.Serialization;
using VellevanX.Core.Schemas.UserProject;

namespace VellevanX.Core.Schemas.PublishedUserProject
{
    /// <summary>A user's personal copy of a store book, with the sections of the book it was made from.</summary>
    [XmlRoot("publishedUserProject")]
    public class PublishedUserProject
    {
        public long id { get; set; }
        public long parentID { get; set; }
        public string name { get; set; }
        public ProjectSections sections { get; set; }
    }
}

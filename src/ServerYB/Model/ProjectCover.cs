/*
 * Plain data holder for a project cover: its image URL, ID, and a title and subtitle per cover
 * style.
 */
using System.Web;

using VellevanX.Core.DBContext;

namespace ServerYB.Model {
    public class ProjectCover {
        public string url { get; set; }
        public string id { get; set; }
        public Styles<string> title { get; set; }
        public Styles<string> subtitle { get; set; }
    }
}

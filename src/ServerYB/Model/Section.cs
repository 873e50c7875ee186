/*
 * Maps a project's section list into Section objects that carry each section's type, id and title.
 */
using System.Collections.Generic;
using VellevanX.Core.Schemas.UserProject;

namespace ServerYB.Model {
	public class Section {
		public SectionType	type	{ get; set; }
		public string		id		{ get; set; }
		public string		name	{ get; set; }

		public static List<Section> ParseList(ProjectSections sections) {
			var lst = new List<Section>();
			// A null sections object gives an empty list rather than null.
			if (sections != null) {
				foreach (var t in sections.section) {
					lst.Add(new Section {
						type		= (SectionType)t.type,
						id			= t.id,
						name		= t.title
					});
				}
			}
			return lst;
		}
	}
}

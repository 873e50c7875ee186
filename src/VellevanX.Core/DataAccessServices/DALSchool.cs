/*
 * Reads school rows with raw SQL and renders them as XML strings through School.ToXml. A single
 * lookup returns an empty <school /> when no row has that ID, so callers get XML rather than null.
 * The search matches a substring anywhere in the name, ignoring case, and orders results by name.
 */
using System.Linq;
using System.Xml.Linq;
using VellevanX.Core.DBContext;

namespace VellevanX.Core.DataAccessServices
{
    public class DALSchool
    {
        public class School
        {
            public long id { get; set; }
            public string name { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string country { get; set; }

            internal XElement ToXml()
            {
                return new XElement("school",
                    new XElement("id", id),
                    new XElement("name", name),
                    new XElement("city", city),
                    new XElement("state", state),
                    new XElement("country", country));
            }
        }

        public string GetSchoolXML(long schoolID)
        {
            using (var db = VellevanXDataContext.GetInstance())
            {
                School school = db.Query<School>("SELECT * FROM \"Schools\" WHERE id = @p0", schoolID).FirstOrDefault();
                return (school == null ? new XElement("school") : school.ToXml()).ToString(SaveOptions.DisableFormatting);
            }
        }

        /// <summary>The schools whose name holds pattern (any case), by name.</summary>
        public string GetAvailableSchoolsXML(string pattern)
        {
            using (var db = VellevanXDataContext.GetInstance())
            {
                // strpos is a plain substring test, not LIKE, so % and _ in the pattern match only
                // themselves; in PostgreSQL an empty pattern gives position 1 and so matches every
                // school, while a null pattern matches none.
                return new XElement("schools",
                    db.Query<School>("SELECT * FROM \"Schools\" WHERE strpos(lower(name), lower(@p0)) > 0 ORDER BY name", pattern)
                    .Select(s => s.ToXml())).ToString(SaveOptions.DisableFormatting);
            }
        }
    }
}

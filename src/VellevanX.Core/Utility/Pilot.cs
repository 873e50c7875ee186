/*
 * Keeps one application's settings as a process-wide instance, replaced as a whole by Initialize
 * and read through Access and the string indexer. The instance starts empty, so reads made before
 * Initialize get null. Initialize reads the XML file and keeps every add entry under each
 * application element whose name matches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace VellevanX.Core.Utility
{
    /// <summary>
    /// The settings of one application, read from the settings file:
    /// &lt;pilot&gt;&lt;application name="…"&gt;&lt;add key="…" value="…"/&gt;…&lt;/application&gt;&lt;/pilot&gt;.
    /// A relative path is taken from the application's folder.
    /// </summary>
    public class Pilot
    {
        /// <summary>
        /// Starts with no settings, so the indexer answers null rather than failing before
        /// Initialize runs.
        /// </summary>
        private static Pilot _access = new Pilot(new Dictionary<string, string>());
        private readonly Dictionary<string, string> _settings;

        private Pilot(Dictionary<string, string> settings)
        {
            _settings = settings;
        }

        public static Pilot Access { get { return _access; } }

        public string this[string key]
        {
            get
            {
                string value;
                // A key that is absent yields null; a null key makes TryGetValue throw
                // ArgumentNullException.
                return _settings.TryGetValue(key, out value) ? value : null;
            }
        }

        public static void Initialize(string path, string application)
        {
            // Combine returns path unchanged when it is rooted. Matching application elements are
            // merged into one dictionary, and no match gives an empty one. A repeated key or a
            // missing key attribute makes ToDictionary throw, and _access is only replaced after
            // the whole load succeeds.
            _access = new Pilot(XDocument.Load(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, path)).Root.Elements("application")
                .Where(a => (string)a.Attribute("name") == application)
                .Elements("add")
                .ToDictionary(a => (string)a.Attribute("key"), a => (string)a.Attribute("value")));
        }
    }
}

/*
 * Sets up the application at start-up: it reads settings, registers the event log source used for
 * logging, and optionally starts the response cache with its background prune loop. The other
 * handlers are empty.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.Routing;
using System.Diagnostics;
using System.Configuration;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Runtime.CompilerServices;

using VellevanX;
using VellevanX.Core.Logger;
using VellevanX.Core.DBContext;
using VellevanX.Core.Utility;
using VellevanX.Core.Helpers;
using System.Threading;

namespace ServerYB {
    public class Global : System.Web.HttpApplication {
        internal static Cache Cache;
        internal static string ConnectionString;
        internal static string PublicImageUrl;
        internal static Guid InstallationID;

        internal static bool UseCache = false;

        protected void Application_Start(object sender, EventArgs e) 
		{
			// the event id for this is 4097
			if(!EventLog.SourceExists("Yearbook Server, Version 0.1.0"))
				EventLog.CreateEventSource("Yearbook Server, Version 0.1.0", "Application");

            // Settings come through Pilot from the file named in pilotFilePath. ConnectionString
            // must be set before new Cache(), because the Cache's data context reads it in its
            // field initializer.
            Pilot.Initialize(ConfigurationManager.AppSettings["pilotFilePath"], "VellevanX.Server.Web");
            ConnectionString = Pilot.Access["VellevanX"];
			PublicImageUrl = Pilot.Access["uploadedImageWebPrefix"];
			// new Guid throws if the setting is missing or not in GUID format, which stops
			// start-up.
			InstallationID = new Guid(Pilot.Access["vellevanInstallationID"]);

            if (UseCache) {
				Cache = new Cache();
				// Prune never returns, so this ties up one thread pool thread for the life of the
				// application.
				ThreadPool.QueueUserWorkItem(o => Cache.Prune());
			}
		}
        protected void Session_Start(object sender, EventArgs e) {
        }
        protected void Application_BeginRequest(object sender, EventArgs e) {
        }
        protected void Application_AuthenticateRequest(object sender, EventArgs e) {
        }
        protected void Application_Error(object sender, EventArgs e) {
        }
        protected void Session_End(object sender, EventArgs e) {
        }
        protected void Application_End(object sender, EventArgs e) {
        }
    }
}

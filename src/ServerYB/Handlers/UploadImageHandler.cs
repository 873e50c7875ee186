/*
 * Stores the first uploaded file as the image of the store whose lower-cased path matches
 * storePath, and answers the image's public URL. A missing path, no uploaded file, or no matching
 * store throws. The image goes through SaveImageToS3 with a size limit, and the returned path
 * becomes the store's thumbUrl. That change is submitted before the cache entry is dropped.
 */
using System;
using System.Linq;
using System.Web;
using System.Drawing.Imaging;
using System.Data.Linq;

using VellevanX.Core;
using VellevanX.Core.DBContext;

namespace ServerYB.Handlers
{
    public class UploadImageHandler : HandlerBase<string>
    {
		protected override void UpdateResponse(HttpContext context)
		{
            string storePath = parameter["storePath"];
			string urlPath = null;

            if (string.IsNullOrEmpty(storePath))
			{
                throw new Exception("Store path was not supplied");
            }

            if (context.Request.Files.Count == 0)
			{
                throw new Exception("Logo image could not be found");
			}

			using (VellevanXDataContext db = VellevanXDataContext.GetInstance())
			{
                UserStore store = db.UserStores.FirstOrDefault(m => m.pathLowerCase == storePath.ToLower());

				if ( store != null )
				{
					try
					{
                        // maxDimension defaults to 120 when missing or non-numeric, and
                        // resize=false overrides any value with Int32.MaxValue.
                        int maxDim = 0;
                        if(!Int32.TryParse(parameter["maxDimension"], out maxDim))
                        {
                            maxDim = 120;
                        }
                        if(parameter["resize"] == "false")
                        {
                            maxDim = Int32.MaxValue;
                        }

						urlPath = SaveImageToS3(context.Request.Files[0], store.id.ToString(), maxDim);

                        store.thumbUrl = urlPath;
                        store.modificationTimestamp = DateTime.Now;
                        db.SubmitChanges(ConflictMode.FailOnFirstConflict);

                        if (Global.UseCache)
                        {
                            Global.Cache.Invalidate(store.id, 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in saving, submitting or invalidating is rethrown wrapped,
                        // with the original as the inner exception.
                        throw new Exception("unhandled exception", ex);
                    }
                }
				else
				{
				    throw new Exception("Store could not be found");
				}
			}

            // The current tick count is appended as a query string, so each upload yields a
            // distinct URL string.
            response.data = Global.PublicImageUrl + urlPath + "?t=" + DateTime.Now.Ticks.ToString();
        }
    }
}

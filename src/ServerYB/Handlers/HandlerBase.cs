/*
 * Serves JSON or JSONP replies to HTTP requests. ProcessRequest calls GetJSON, which picks form or
 * query parameters, decodes an optional token into userID, lets the subclass fill a Response<T>
 * through UpdateResponse, and serializes it, splicing in prebuilt JSON when present. The
 * per-request fields set there (parameter, userID, response) are read by UpdateResponse and by the
 * helpers, so helpers that build paths from userID rely on GetJSON having run first. Other helpers
 * fill in missing cover options on a thread-pool thread, shrink and upload images to S3 through a
 * temporary file with retries, and load book XML from a cache.
 */
using VellevanX.Core;
using VellevanX.Core.DBContext;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Helpers;
using VellevanX.Core.Logger;
using VellevanX.Core.Utility;
using ServerYB.Model;
using Account = VellevanX.Core.Objects.Account;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using VellevanX.Core.Schemas.UserProject;
using VellevanX.Core.Objects;
using System.Collections.Specialized;
using Newtonsoft.Json;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using Affirma.ThreeSharp.Wrapper;
using Affirma.ThreeSharp;

namespace ServerYB.Handlers
{
    public abstract class HandlerBase<T> : IHttpHandler
    {
        /// <summary>
        /// Set to the decrypted token's accountID in GetJSON and stays null without a valid token.
        /// The S3 key and temp-file paths are built from it.
        /// </summary>
        protected string userID = null;

        /// <summary>
        /// Replaced with a new instance on each GetJSON call before UpdateResponse fills it.
        /// </summary>
        protected Response<T> response = null;
        /// <summary>
        /// A subclass sets this to true so that requests without a valid token get AYB_NOT_ALLOWED
        /// and UpdateResponse is never called.
        /// </summary>
        protected bool tokenRequired = false;
        /// <summary>
        /// True whenever a non-empty token arrived, even one that failed to decrypt. A garbage
        /// token gives tokenSent true and tokenValid false.
        /// </summary>
        protected bool tokenSent = false;
        protected bool tokenValid = false;
        /// <summary>
        /// Holds the form fields for POST requests and the query string for any other method. It is
        /// assigned in GetJSON.
        /// </summary>
        protected NameValueCollection parameter = null;
        /// <summary>
        /// When set and response.json is non-null, response.json is returned as-is instead of being
        /// inserted into the serialized envelope.
        /// </summary>
        protected bool skipReplace = false;

        /// <summary>
        /// This is the subclass hook that fills response. Any exception it throws is turned into a
        /// FAILURE reply by GetJSON.
        /// </summary>
        abstract protected void UpdateResponse(HttpContext context);

        /// <summary>
        /// Returns false because the fields above hold per-request state that would mix between
        /// requests if one instance served several.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Calls GetInstance on every access rather than caching a context in this handler.
        /// </summary>
        protected VellevanX.Core.DBContext.VellevanXDataContext DataContext
        {
            get
            {
                return VellevanX.Core.DBContext.VellevanXDataContext.GetInstance();
            }
        }

        private S3Helper _s3 = null;
        /// <summary>
        /// Created on first use with the bucket named by Pilot.Access["S3Bucket"], then kept for
        /// the life of this handler instance.
        /// </summary>
        protected S3Helper S3
        {
            get
            {
                if (_s3 == null)
                    _s3 = new S3Helper(Pilot.Access["S3Bucket"], false);

                return _s3;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            // Clears token state before GetJSON sets it again for this request.
            userID = null;

            tokenSent = false;
            tokenValid = false;

            String returnContent = GetJSON(context);
            // This must come after GetJSON, because parameter is only assigned there.
            String callback = parameter["callback"];
            // Internet Explorer below version 10 gets text/html; every other browser gets
            // application/json.
            context.Response.ContentType = ((context.Request.Browser.Browser == "IE") && (context.Request.Browser.MajorVersion < 10)) ? "text/html" : "application/json";
            context.Response.Cache.SetLastModified(DateTime.Now);

            // Output is wrapped as JSONP only when the callback holds just word characters, '$'
            // and dots. For example, "cb.done" gives cb.done({...}); anything else gets plain
            // JSON.
            if (!string.IsNullOrEmpty(callback) && System.Text.RegularExpressions.Regex.IsMatch(callback, @"^[\w$.]+$"))
            {
                context.Response.Write(callback);
                context.Response.Write("(");
                context.Response.Write(returnContent);
                context.Response.Write(");");
            }
            else
            {
                context.Response.Write(returnContent);
            }
            // Ends the response so nothing else is written after the JSON.
            context.Response.End();
        }

        public String GetJSON(HttpContext context)
        {
            parameter = (context.Request.RequestType == "POST") ? context.Request.Form : context.Request.QueryString;
            response = new Response<T>();

            // Looks up the token in this order: parameter["token"], then Request.Params["token"]
            // if non-empty, then Request.Params["tokenData"]. Params also searches cookies and
            // server variables.
            String token = parameter["token"] ?? ((String.IsNullOrEmpty(context.Request.Params["token"])) ? context.Request.Params["tokenData"] : context.Request.Params["token"]);
            if (!string.IsNullOrEmpty(token))
            {
                // A null result means the token did not decrypt, so tokenValid stays false.
                AccountToken accountToken = Account.GetDecryptedToken(token);
                if (accountToken != null )
                {
                    tokenValid = true;
                    userID = accountToken.token.accountID;
                }
                tokenSent = true;
            }

            if (tokenRequired && !tokenValid)
            {
                response.returnCode = ReturnCodes.AYB_NOT_ALLOWED;
            }
            else
            {
                try
                {
                    UpdateResponse(context);
                    // This return code is reported to clients as plain SUCCESS.
                    if (response.returnCode == ReturnCodes.SUCCESS_INVALID_TOKEN_NEW_INCLUDED)
                        response.returnCode = ReturnCodes.SUCCESS;
                }
                catch (Exception ex)
                {
                    // Any exception becomes a FAILURE reply carrying its message and stack trace,
                    // so the caller still receives JSON.
                    LogException(ex);
                    response.returnCode = ReturnCodes.FAILURE;
                    response.message = ex.Message;
                    response.stackTrace = ex.StackTrace;
                }
            }

            String json = JsonConvert.SerializeObject(response);
            if (response.json != null)
            {
                if (skipReplace)
                {
                    json = response.json;
                }
                else
                {
                    // response.json is raw JSON text inserted where the envelope serialized
                    // "data":null. For example, with response.json "[1,2]" the output contains
                    // "data":[1,2]. This only works if the serialized text matches that exact
                    // spelling, and it replaces every match.
                    json = json.Replace("\"data\":null", "\"data\":" + response.json);
                }
            }
            return json;
        }

        protected void LogException(Exception ex)
        {
            Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, 4097, 0);
        }

        /// <summary>
        /// Any book whose cover is none is shown as both in the current reply. Its id is queued so
        /// the stored option is computed in the background without delaying the response.
        /// </summary>
        protected void CheckBookOptions(List<BookCommon> books)
        {
            List<long> list = new List<long>();
            foreach (BookCommon b in books)
            {
                if (b.cover == CoverType.none)
                {
                    list.Add(b.id);
                    b.cover = CoverType.both;
                }
            }

            if (list.Count > 0)
            {
                // The list is captured by the lambda and used only by the pool thread after this
                // method returns.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    UpdateBookOptions(list);
                });
            }
        }

        /// <summary>
        /// Gathers every store's books into one list and runs the per-book check on it.
        /// </summary>
        protected void CheckBookOptions(List<Store> stores)
        {
            List<BookCommon> books = new List<BookCommon>();
            foreach (Store store in stores)
            {
                books.AddRange(store.books);
            }

            CheckBookOptions(books);
        }

        /// <summary>
        /// Uses its own data context built from Global.ConnectionString instead of the shared
        /// DataContext instance, and commits all rows in one SubmitChanges at the end.
        /// </summary>
        private void UpdateBookOptions(List<long> list)
        {
            VellevanX.Core.DBContext.VellevanXDataContext db = new VellevanX.Core.DBContext.VellevanXDataContext(Global.ConnectionString);
            VellevanX.Core.DBContext.UserProject userProject = null;
            Project project = null;
            CoverType covers = CoverType.none;

            foreach (long pk in list)
            {
                userProject = db.UserProjects.FirstOrDefault(p => p.pk == pk);
                project = LoadBookXML(userProject.pk);

                // project preferences has the old covertype (bool)
                covers = CoverType.none;
                // If the project XML could not be loaded, covers stays none.
                if (project != null)
                {
                    // Flags are compared without regard to case. For example, hard "True", soft
                    // "true" and eBook set give hard, then both, then both combined with eBook.
                    if (project.preferences.coverType.hard.ToLower() == "true")
                        covers = CoverType.hard;
                    if (project.preferences.coverType.soft.ToLower() == "true")
                        covers = (covers == CoverType.hard) ? CoverType.both : CoverType.soft;
                    if (project.preferences.coverType.eBookSpecified && project.preferences.coverType.eBook)
                        covers |= CoverType.eBook;
                }

                // Updates the existing option row, or inserts a new one when the project has none.
                if (userProject.UserProjectOption != null)
                {
                    userProject.UserProjectOption.coverOptions = (int)covers;
                }
                else
                {
                    db.UserProjectOptions.InsertOnSubmit(new VellevanX.Core.DBContext.UserProjectOption
                    {
                        userProjectPK = userProject.pk,
                        coverOptions = (int)covers,
                    });
                }
            }

            try
            {
                // ContinueOnConflict tries every pending change before reporting conflicts. Errors
                // are logged and not rethrown, since no caller is waiting.
                db.SubmitChanges(System.Data.Linq.ConflictMode.ContinueOnConflict);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// The type is PNG when the name ends in "png" and JPG otherwise. The bytes are written to
        /// a temp file, then the shared upload path is used.
        /// </summary>
        protected String SaveImageToS3(byte[] file, String fileName)
        {
            FileTypes type = fileName.EndsWith("png") ? FileTypes.PNG : FileTypes.JPG;
            String tempPath = GetTemporaryPath(fileName, type);
            FileStream strImage = new FileStream(tempPath, System.IO.FileMode.Create);
            BinaryWriter writer = new BinaryWriter(strImage);
            writer.Write(file);
            writer.Close();

            return SaveImageToS3(tempPath, fileName, type);
        }

        /// <summary>
        /// The type comes from the uploaded file's own name. A caller-supplied name has its hyphens
        /// removed, and images are capped at 120 pixels by default.
        /// </summary>
        protected String SaveImageToS3(HttpPostedFile file, String fileName = null, int maxImageSize = 120)
        {
            FileTypes type = file.FileName.EndsWith("png") ? FileTypes.PNG : FileTypes.JPG;
            fileName = string.IsNullOrEmpty(fileName) ? file.FileName : fileName.Replace("-", "");

            String tempPath = GetTemporaryPath(fileName, type);
            file.SaveAs(tempPath);
            return SaveImageToS3(tempPath, fileName, type, maxImageSize);
        }

        /// <summary>
        /// Shrinks the temp file in place if needed, uploads it to the user-asset bucket, deletes
        /// it, and returns the S3 key.
        /// </summary>
        private String SaveImageToS3(String path, String fileName, FileTypes type, int maxImageSize = 120, int cooldownTime = 30, int retries = 5)
        {
            String s3Path = FilesHelper.GetS3Path(Pilot.Access["uploadPrefix"], fileName, type, Global.InstallationID, userID);
            bool success = false;
            Image resizedImage = null;
            int errCount = 1;

            // The source image is disposed before SaveImage writes to the same path, which
            // releases the file that Image.FromFile keeps open.
            using (Image image = Image.FromFile(path))
            {
                // Only images with a side over the limit are resized. With the default of 120, a
                // 120x90 image is left alone, while a 300x200 image goes through LimitDimensions.
                if (image.Width > maxImageSize || image.Height > maxImageSize)
                {
                    Size imgSize = Core.Helpers.ImageUtil.LimitDimensions(new Size(image.Width, image.Height), maxImageSize);
                    resizedImage = Core.Helpers.ImageUtil.ResizeImage(image, imgSize, true, false);
                }
            }

            if (resizedImage != null)
            {
                System.Drawing.Imaging.ImageFormat format = System.Drawing.Imaging.ImageFormat.Jpeg;
                if (type == FileTypes.PNG)
                    format = System.Drawing.Imaging.ImageFormat.Png;

                Core.Helpers.ImageUtil.SaveImage(resizedImage, path, format, 80);
                resizedImage.Dispose();
            }

            // errCount starts at 1 and the loop runs while it is below retries. With the defaults
            // that means at most four attempts, each failure followed by a 30-second pause.
            while (errCount < retries && !success)
            {
                try
                {
                    // Bucket name and credentials are fetched again on every attempt.
                    S3Bucket bucket = new S3Bucket();
                    bucket.GetS3Bucket(bucket.bucketUserAsset, ref bucket);
                    ThreeSharpWrapper s3Wrapper = new ThreeSharpWrapper(bucket.accessKeyID, bucket.secretAccessKey);

                    s3Wrapper.AddFileObject(bucket.bucketName, s3Path, path);
                    success = true;
                }
                catch (ThreeSharpException)
                {
                    if (errCount < retries)
                        Thread.Sleep(TimeSpan.FromSeconds(cooldownTime));

                    errCount++;
                }
            }
            // The temp file is removed whether or not the upload succeeded.
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);

            if (!success)
                throw new Exception("The image could not be stored");

            return s3Path;
        }

        /// <summary>
        /// Builds the temp path under globalCacheDirectory from the installation and userID, and
        /// creates the folder if it does not exist.
        /// </summary>
        private String GetTemporaryPath(String fileName, FileTypes type)
        {
            String path = System.String.Empty;
            String folder = System.String.Empty;

            FilesHelper.GetFilePath(Pilot.Access["globalCacheDirectory"], fileName, type, Global.InstallationID, userID, out folder, out path);

            if (!System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }

            return path;
        }

        /// <summary>
        /// Returns null when parsing throws, for example when the content is missing or not valid
        /// project XML. The exception is logged.
        /// </summary>
        protected Project LoadBookXML(long pk)
        {
            try
            {
                return XMLValidator.FromXML<Project>(LoadBookContent(pk));
            }
            catch (Exception ex)
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, 4097, 0);
            }
            return null;
        }

        /// <summary>
        /// Returns null unless the cache lookup reports SUCCESS.
        /// </summary>
        protected String LoadBookContent(long pk)
        {
            DALUserProject dalUserProject = new DALUserProject();

            ReturnCodes code = ReturnCodes.FAILURE;
            String content = dalUserProject.GetUserProjectFromCache(pk, out code);
            if (code != ReturnCodes.SUCCESS)
                return null;

            return content;
        }
    }
}

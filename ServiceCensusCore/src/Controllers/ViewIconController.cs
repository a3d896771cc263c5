/*
 * Serves view and record icons, backed by two static lists shared by every request and filled by
 * ViewIconCache: _defaultViewIcons for per-view defaults and _uploadedIcons for uploaded record
 * icons. Preload and Update rebuild or adjust these lists on demand, and GetImage and GetIconRecs
 * fill the upload list the first time they find it empty. Lookups that miss the lists open the
 * project through the request's WebSessionProxy session and ask DisplayPic. Every image action
 * ends in GetIconAction, which either streams an uploaded file's bytes or redirects to a path,
 * with defaultIconPath used whenever nothing usable is found or an error occurs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using System.Web.Services;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Runtime.Remoting.Contexts;
using System.Net.Http.Headers;

using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestResponseEntities;


namespace ServiceCensusCore.Controllers
{
    /// <summary> ViewIconController - Handles display of view and record icons</summary>
    public class ViewIconController : Controller
    {
        /// <summary>
        /// Default icon per view, keyed by ViewID; GetStaticImage reads it directly for type 0
        /// requests, and DisplayPic is also given it.
        /// </summary>
        static List<ViewDisplayPic> _defaultViewIcons = new List<ViewDisplayPic>();
        /// <summary>
        /// Uploaded icons keyed by ProjectID and RecordID; GetImage locks on this list while
        /// checking, filling and searching it.
        /// </summary>
        static List<ViewDisplayPic> _uploadedIcons = new List<ViewDisplayPic>();
        /// <summary>
        /// Redirect target whenever an icon cannot be resolved or served.
        /// </summary>
        private string defaultIconPath = "/connect/theme/images/images/sliconrec.png";

        //=== Public Methods ==================================
        #region Public Methods

        /// <summary> 
        /// (http method get) Preload
        /// <para>Preloads all view icons</para>
        ///  returns a status with a message and if it was successful or not
        /// </summary>
        [HttpGet]
        public StandardResponse Preload()
        {
            // Starts out as a failure that points to the event log and is only overwritten if the
            // preload finishes without throwing.
            StandardResponse standardResponse = new StandardResponse() { Result = false, Redirect = "", Message = "See event log for more information." };
            try
            {
                
                ViewIconCache vIcnCache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
                vIcnCache.PreloadAllIcons();

                standardResponse.Result = true;
                standardResponse.Redirect = "";
                standardResponse.Message = "Icons have been preloaded";

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return standardResponse;
        }

        /// <summary> 
        /// (http method get) Update
        /// <para>updates a specific icon after an upload or definition change</para>
        /// project id and record id passed in querystring
        /// </summary>
        [HttpGet]
        public StandardResponse Update(int project, int id)
        {
            StandardResponse standardResponse = new StandardResponse() { Result = false, Redirect = "", Message = "See event log for more information." };

            try
            {
                ViewIconCache vIcnCache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
                // Passes the project and record ID to the cache, which works on the same static
                // lists used by the image actions.
                vIcnCache.Update(project, id);

                standardResponse.Result = true;
                standardResponse.Redirect = "";
                standardResponse.Message = "";

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return standardResponse;
        }

        /// <summary>
        /// returns an image for a census view.  Caching is turned on.
        /// </summary>
        /// <param name="project">census project</param>
        /// <returns></returns>
        [OutputCache(Duration = 7776000, VaryByParam = "project", Location = System.Web.UI.OutputCacheLocation.Client)]
        [WebMethod(EnableSession = true)] 
        public ActionResult GetStaticImage(int project)
        {
            ActionResult icon;
            try
            {

                int viewID = GetViewID();
                int typeID = GetTypeID();

                ViewDisplayPic displayPic;
                // The in-memory default is used only for type 0 requests whose view already has an
                // entry; any other type, or an unknown view, goes to the database.
                if( _defaultViewIcons.Exists(x => x.ViewID == viewID) && typeID==0 )
                {
                    displayPic = _defaultViewIcons.Find(x => (x.ViewID == viewID));
                }
                else
                {
                    MqEventLog.LogInformation("Getting view icon for " + viewID + " from DB");

                    // The session and the project are only fetched on a cache miss.
                    MqCensusSessionCore vecSession = WebSessionProxy.Get(Request);

                    VNProject proj = vecSession.Projects.Get(project);
                    proj.Open();

                    DisplayPic dp = new DisplayPic(proj, 0, viewID, typeID, _defaultViewIcons);
                    // The alternate path is tried first; an empty Path means it has no image, and
                    // DisplayPic's default path is used instead.
                    displayPic = dp.AltPath();

                    //If the altpath says we have no image, then get the default path
                    if (displayPic.Path == "")
                    {
                        displayPic = dp.DefaultPath();
                    }

                    WebSessionProxy.OnEndRequest(Request);
                }
                // A default-list hit with an empty path still ends in the default icon redirect,
                // because GetIconAction handles that case.
                icon = GetIconAction(displayPic);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                icon = Redirect(defaultIconPath);
            }

            return icon;

        }

        /// <summary>
        /// Returns an image for a record (or a view).  Caching is turned on to allow client caching
        /// </summary>
        /// <param name="id">Record id </param>
        /// <param name="project">census project</param>
        /// <returns></returns>
        [OutputCache(Duration = 7776000, VaryByParam = "id;project", Location = System.Web.UI.OutputCacheLocation.Client)]
        [WebMethod(EnableSession = true)]
        public ActionResult GetImage(int project, int id)
        {

            ActionResult icon;
            try
            {
                ViewDisplayPic displayPic;
                // The emptiness check, the preload and the search all run under one lock on
                // _uploadedIcons, so only one request at a time can fill or read the list here.
                lock (_uploadedIcons)
                {
                    //Preload the icon cache only if it hasn't been loaded yet (might need a check to see if it has been done recently)
                    if (_uploadedIcons.Count == 0)
                    {
                        ViewIconCache vIcnCache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
                        vIcnCache.PreloadAllIcons();
                    }

                    // Matches on both project and record ID; a miss falls through to the database
                    // lookup in GetDisplayPic.
                    displayPic = _uploadedIcons.Find(x => (x.ProjectID == project && x.RecordID == id));
                }
                if (displayPic == null)
                {
                    displayPic = GetDisplayPic(project, id);
                }
                icon = GetIconAction(displayPic);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                icon = Redirect(defaultIconPath);
                // GetDisplayPic does not catch its own errors, so the session it opened is closed
                // here.
                WebSessionProxy.Close(Request);
            }

            return icon;
        }


        /// <summary> Returns an image for a record (or a view) without output caching </summary>
        /// <param name="id">Record id </param>
        /// <param name="project">census project</param>
        [WebMethod(EnableSession = true)]
        public ActionResult GetImageNoCache(int project, int id)
        {

            ActionResult icon;
            try
            {
                // Always goes to the project, skipping the uploaded-icon list; only the default
                // view icons are passed along to DisplayPic.
                ViewDisplayPic displayPic = GetDisplayPic(project, id);
                icon = GetIconAction(displayPic);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                icon = Redirect(defaultIconPath);
                WebSessionProxy.Close(Request);
            }

            return icon;
        }



        /// <summary> 
        /// GetIconRecs (http method get)
        /// Returns an list of id's of each icon uploaded for a project
        /// empty if nothing was uploaded
        /// project id is passed in the querystring
        /// </summary>
        [HttpGet]
        public string GetIconRecs(int project)
        {
            string fList = "";
            try
            {
                //Preload the icon cache only if it hasn't been loaded yet (might need a check to see if it has been done recently)
                if (_uploadedIcons.Count == 0)
                {
                    ViewIconCache vIcnCache = new ViewIconCache(_defaultViewIcons, _uploadedIcons);
                    vIcnCache.PreloadAllIcons();
                }

                if (_uploadedIcons.Count > 0)
                {
                    List<ViewDisplayPic> vDspPic;
                    lock (_uploadedIcons)
                    {
                        vDspPic = _uploadedIcons.FindAll(x => x.ProjectID == project);
                    }
                    if (vDspPic != null)
                    {
                        List<int> recList = new List<int>();
                        foreach (ViewDisplayPic icon in vDspPic)
                        {
                            // Removes duplicate record IDs while keeping first-seen order; records
                            // 4, 7, 4 give "4;7".
                            if (!recList.Exists(x => x == icon.RecordID))
                            {
                                recList.Add(icon.RecordID);
                            }
                        }
                        // An empty match list gives the empty string, the same as when nothing was
                        // uploaded.
                        fList = string.Join(";", recList);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return fList;

        }

        #region < Private Methods >

        /// <summary> get the view id in the query string </summary>
        /// <returns></returns>
        private int GetViewID()
        {
            return MqCenUtils.IfNullL(Request.QueryString.Get("View"));
        }

        /// <summary>
        ///  get the type id in the query string 
        /// type references the type of icon (view,created by, edited by...)
        /// </summary>
        /// <returns></returns>
        private int GetTypeID()
        {
            return MqCenUtils.IfNullL(Request.QueryString.Get("Type"));
        }

        /// <summary>
        /// Generic, uses the display pic path to return an icon
        ///  this will either be an image or a redirect path to an image
        ///  if nothing is defined, returns the default icon.
        /// </summary>
        /// <param name="viewDisplayPic"></param>
        /// <returns></returns>
        private ActionResult GetIconAction(ViewDisplayPic viewDisplayPic)
        {
            // Chooses how to answer from the display pic: an uploaded icon's Path is a file on
            // disk whose bytes are sent with a generic image content type, any other non-empty
            // Path is redirected to, and a null pic or empty Path gets defaultIconPath. A failed
            // file read is logged and also ends in the default redirect.
            ActionResult returnAction = null;

            try
            {
                if (viewDisplayPic != null)
                {
                    if (viewDisplayPic.PathType == DisplayPic.PathType.Uploaded)
                    {
                        //Read the image and attach it to our response
                        //This might be dirve specific so be advised this might not work everywhere
                        Byte[] icon = System.IO.File.ReadAllBytes(viewDisplayPic.Path);
                        returnAction = File(icon, "image/*");
                    }
                    else if (viewDisplayPic.Path != "")
                    {
                        returnAction = Redirect(viewDisplayPic.Path);
                    }
                    else
                    {
                        returnAction = Redirect(defaultIconPath);
                    }
                }
                else
                {
                    returnAction = Redirect(defaultIconPath);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                returnAction = Redirect(defaultIconPath);
            }
            return returnAction;
        }

        /// <summary>
        /// Has no error handling of its own; exceptions reach the calling action, which logs them
        /// and closes the session.
        /// </summary>
        private ViewDisplayPic GetDisplayPic(int project, int id)
        {
            MqCensusSessionCore vecSession = WebSessionProxy.Get(Request);
            VNProject proj = vecSession.Projects.Get(project);
            proj.Open();

            int viewID = GetViewID();
            int typeID = GetTypeID();

            //The censusrecord view does not require a valid view id or type, therefore we default the viewID and typeID to 0
            if (viewID <= 0)
                viewID = 0;
            if (typeID <= 0)
                typeID = 0;

            // Unlike GetStaticImage, the record ID is passed here and Get decides the path.
            DisplayPic dp = new DisplayPic(proj, id, viewID, typeID, _defaultViewIcons);
            ViewDisplayPic vDp = dp.Get();

            // Reached only when the lookup succeeds; on failure the caller closes the session
            // instead.
            WebSessionProxy.OnEndRequest(Request);

            return vDp;
        }


        #endregion
        #endregion

    }

}

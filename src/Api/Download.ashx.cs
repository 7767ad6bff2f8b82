/*
 * Streams an installer file as an attachment once name, email, dtype and activationKey pass every
 * check. All four must be present, the email must be in the accepted format, and dtype must be one
 * of "0" to "3". The activation key must also be accepted by VerifyUtil for that same email. Each
 * failed check gets the same empty text/plain response, so the caller cannot tell which check
 * failed. The dtype value selects an appSettings key holding the file name, and that file is
 * written from App_Data/download.
 */
using com.evmetra.mongopro.Util;
using System.Configuration;
using System.Web;

namespace com.evmetra.mongopro.Api
{
    /// <summary>
    /// Summary description for Download
    /// </summary>
    public class Download : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // Request.Params merges query string, form, cookies and server variables, so the
            // values may arrive by a GET link or a posted form.
            string name = context.Request.Params["name"];
            string email = context.Request.Params["email"];
            string dtype = context.Request.Params["dtype"];
            string activationKey = context.Request.Params["activationKey"];
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(dtype) || string.IsNullOrEmpty(activationKey))
            {
                context.Response.ContentType = "text/plain";
                context.Response.Write(string.Empty);
                return;
            }
            if (!VerifyUtil.IsEmailFormat(email))
            {
                context.Response.ContentType = "text/plain";
                context.Response.Write(string.Empty);
                return;
            }
            if (dtype != "0" && dtype != "1" && dtype != "2" && dtype != "3")
            {
                context.Response.ContentType = "text/plain";
                context.Response.Write(string.Empty);
                return;
            }
            VerifyUtil helper = new VerifyUtil(email);
            // The salt is rebuilt from the email given here, so a key issued for one address
            // yields IsEmailError when presented with another. A key past its embedded expiry
            // yields IsExpired.
            VerifyResult result = helper.VerifyActivationKey(activationKey);
            if (result.IsEmpty || result.IsExpired || result.IsEmailError)
            {
                context.Response.ContentType = "text/plain";
                context.Response.Write(string.Empty);
                return;
            }

            // The mapping is "0" to DLFILENAMEWINDOWS34, "1" to DLFILENAMELINUX34, "2" to
            // DLFILENAMEWINDOWS36 and "3" to DLFILENAMELINUX36. RequireActivationKey uses the same
            // numbering when it labels the version in its mail.
            if (dtype == "0")
            {
                string filename = ConfigurationManager.AppSettings["DLFILENAMEWINDOWS34"] != null ? ConfigurationManager.AppSettings["DLFILENAMEWINDOWS34"].ToString() : string.Empty;
                context.Response.ContentType = "application/octet-stream";
                // The configured name serves both as the suggested download name and as the file
                // looked up under App_Data/download, so the two always agree.
                context.Response.AddHeader("content-disposition", "attachment;filename=" + filename);
                context.Response.WriteFile(context.Server.MapPath("~/App_Data/download/" + filename));
                return;
            }
            else if (dtype == "1")
            {
                string filename = ConfigurationManager.AppSettings["DLFILENAMELINUX34"] != null ? ConfigurationManager.AppSettings["DLFILENAMELINUX34"].ToString() : string.Empty;
                context.Response.ContentType = "application/octet-stream";
                context.Response.AddHeader("content-disposition", "attachment;filename=" + filename);
                context.Response.WriteFile(context.Server.MapPath("~/App_Data/download/" + filename));
                return;
            }
            else if (dtype == "2")
            {
                string filename = ConfigurationManager.AppSettings["DLFILENAMEWINDOWS36"] != null ? ConfigurationManager.AppSettings["DLFILENAMEWINDOWS36"].ToString() : string.Empty;
                context.Response.ContentType = "application/octet-stream";
                context.Response.AddHeader("content-disposition", "attachment;filename=" + filename);
                context.Response.WriteFile(context.Server.MapPath("~/App_Data/download/" + filename));
                return;
            }
            else if (dtype == "3")
            {
                string filename = ConfigurationManager.AppSettings["DLFILENAMELINUX36"] != null ? ConfigurationManager.AppSettings["DLFILENAMELINUX36"].ToString() : string.Empty;
                context.Response.ContentType = "application/octet-stream";
                context.Response.AddHeader("content-disposition", "attachment;filename=" + filename);
                context.Response.WriteFile(context.Server.MapPath("~/App_Data/download/" + filename));
                return;
            }
            context.Response.ContentType = "text/plain";
            context.Response.Write(string.Empty);
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}

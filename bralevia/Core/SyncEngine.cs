/*
 * Synchronizes the mail signature folder with a central service in one pass per Run call. Run
 * posts client and OS details with an access token. On a positive reply it downloads each image
 * into a fresh temp folder, sending a conditional request keyed by the ETag kept in an NTFS
 * alternate data stream. It then optionally wipes the signature folder, moves the new images in,
 * writes each signature through SaveSignature and updates the default signatures. Images the
 * server reports unchanged (HTTP 304) stay in place and are listed so the wipe spares them.
 * Failures inside the network and file work become a SyncStatus instead of propagating.
 */
using TELLERA.Protocols.ClientApp.ClientAppAPI5;
using bralevia.Core;
using bralevia.Utils;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Runtime.Serialization;
using Trinet.Core.IO.Ntfs;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;

namespace bralevia.Core
{
    class SyncEngine
    {
        /// <summary>
        /// Outcome of Run: Result stays OK unless a catch block in Run sets a failure code, and
        /// Message is filled only on those failure paths.
        /// </summary>
        public class SyncStatus
        {
            public SyncResult Result { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Codes chosen in Run's catch blocks: 401 gives AuthFail, 403 AuthForbidden, other HTTP
        /// error responses ServerFail, network-level failures ConnectionFail, and any other
        /// exception GeneralFail.
        /// </summary>
        public enum SyncResult
        {
            OK,
            AuthFail,
            AuthForbidden,
            ServerFail,
            ConnectionFail,
            GeneralFail
        }

        /// <summary>
        /// Inputs for one Run: SyncAddress is posted to by the token-bearing client, AccessToken is
        /// given only to that client, and ServiceBaseURL seeds both web clients.
        /// </summary>
        [Serializable]
        public class Params
        {
            public string ServiceBaseURL { get; set; }
            public string SyncAddress { get; set; }
            public string AccessToken { get; set;  }
        }

        /// <summary>
        /// Signature folder resolved once at construction; every image, signature and cleanup path
        /// in this class is built from it.
        /// </summary>
        private readonly string _localPath;
        /// <summary>
        /// Called synchronously from Run with 0, then 50, then 60, then values rising to 100 during
        /// image downloads, and 100 at the end.
        /// </summary>
        private readonly Action<int> _reportProgress;
        /// <summary>
        /// Name of the NTFS alternate data stream that holds an image's last server ETag alongside
        /// the image data.
        /// </summary>
        private readonly string ETAG_NTFS_STREAM_NAME = "XINKETAG";
        

        public SyncEngine(Action<int> reportProgress)
        {
            _reportProgress = reportProgress;
            _localPath = LegacyHelpers.FindSignaturePath();
            Log.Info("SyncEngine constructed.");
        }

        /// <summary>
        /// Performs the whole sync and returns its outcome. A 401 or 403 on the sync request, or
        /// any non-web exception, returns early without reporting 100, while other web failures
        /// fall through to the final progress report. A response with result false writes nothing
        /// and still returns OK.
        /// </summary>
        public SyncStatus Run(Params p)
        {

            var assembly = Assembly.GetExecutingAssembly();
            var version = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;

            Log.Info("=====================================");
            Log.Info("= ");
            Log.Info("= Version: " + version);
            Log.Info("= Path: " + assembly.Location);
            Log.Info("= OS: " + Environment.OSVersion.VersionString);
            Log.Info("= ");
            Log.Info("=====================================");


            Log.Info("SyncEngine.Run enter");
            SyncStatus res = new SyncStatus();
            res.Result = SyncResult.OK;

            Log.Info("Temporarily disabling roaming signatures.");
            // Called before the try block, so it takes effect even when the sync later fails.
            LegacyHelpers.DisableRoamingSignatures(true);
            _reportProgress(0);
            string serviceBaseUrl = p.ServiceBaseURL;          
            Log.Info("Using urlService \"{0}\".", serviceBaseUrl);

            try
            {
                // Both clients share the base URL: the first gets the access token and sends the
                // sync request, the second is created without a token and is used only for image
                // downloads.
                using (WebClient client = new WebClientFactory().Create(serviceBaseUrl, p.AccessToken))
                using (WebClient clientNoAuth = new WebClientFactory().Create(serviceBaseUrl, null))
                {                    
                    // Replaces the process-wide certificate callback, accepting a server
                    // certificate only when it has no SSL policy errors; it applies to every later
                    // HTTPS request in the process.
                    ServicePointManager.ServerCertificateValidationCallback =
                        delegate (object s, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                        {
                            return sslPolicyErrors == SslPolicyErrors.None;
                        };

                    client.Headers["Content-Type"] = "application/json";
                    Log.Info("Getting data...");

                    SyncRequest request = new SyncRequest();
                    // The request reports the assembly version, the Windows product name from the
                    // registry, the run mode and the Office version, and is serialized to JSON
                    // below.
                    request.clientVersion =  Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    request.osVersion = RegUtils.GetRegValue<string>(Registry.LocalMachine, 
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
                    request.clientMode = Program.CurrentRunMode.ToString();
                    request.outlookVersion = LegacyHelpers.FindOfficeVersion().ToString();

                    var requestData = DataContractJsonSerializeHelper.SerializeRequest<SyncRequest>(request);

                    // A failing HTTP status throws WebException here, which the outer catch maps
                    // to a SyncResult.
                    var respData = client.UploadData(p.SyncAddress, "POST", requestData);

                    Log.Info("DONE getting data.");
                    _reportProgress(50);

                    SyncModel resp;
                    try
                    {
                        resp = respData.DeserializeResponse<SyncModel>();
                    }
                    catch (SerializationException serEx)
                    {
                        // The raw body is logged in the system default encoding before rethrowing,
                        // and the outer general catch then reports GeneralFail.
                        Log.Critical("Serialization EXCEPTION: {0}, RAW data: {1}", serEx.Message, Encoding.Default.GetString(respData));
                        throw;
                    }

                    Log.Info("Response deserialized.");
                    _reportProgress(60);

                    // When the server reports result false, nothing in the signature folder is
                    // touched and Run still returns OK.
                    if (resp.result == true)
                    {
                        bool imageError = false;
                        string tempImagesPath = null;

                        if (!Directory.Exists(_localPath))
                        {
                            Directory.CreateDirectory(_localPath);
                            Log.Info("Directory created.");
                        }

                        // Full paths of images the server answered with 304; CleanupSignatures
                        // keeps these files because no fresh copy of them is downloaded.
                        List<string> notModifiedList = new List<string>();


                        if (resp.images != null)
                        {
                            Log.Info("Reading images.");

                            // Passes true for non-VML responses and false for VML ones.
                            LegacyHelpers.EnableImageAttachments(!resp.vml);

                            // create temp directory
                            // used for downloading images typically the same size as outlook signatures
                            do
                            {
                                // Random names are retried until one does not exist, so each run
                                // downloads into its own empty folder and the images in the
                                // signature folder stay readable until the copy step.
                                tempImagesPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                            } while (Directory.Exists(tempImagesPath));

                            Directory.CreateDirectory(tempImagesPath);
                            
                            int completed = 0;
                            foreach (var img in resp.images)
                            {

                                string eTag = null;
                                string fullImagePath = Path.Combine(_localPath, img.Name);

                                try
                                {
                                    // Names resolving outside the signature folder, such as
                                    // ..\x.png, throw here and land in the generic catch, counting
                                    // as an image error.
                                    if (!IsPathInside(_localPath, fullImagePath))
                                        throw new IOException(string.Format("Invalid image name \"{0}\"", img.Name));

                                    // check if file exists and has both standard and alternate data stream
                                    if (File.Exists(fullImagePath) && new FileInfo(fullImagePath).AlternateDataStreamExists(ETAG_NTFS_STREAM_NAME)) {                                        
                                        eTag = LoadETag(fullImagePath);
                                    }                                   

                                    // A 304 reply surfaces as a WebException from DownloadFile, so
                                    // the not-modified case is handled in the catch below.
                                    DownloadImage(img, clientNoAuth, tempImagesPath, eTag);

                                }                                
                                catch (WebException webEx)
                                {
                                    HttpWebResponse imageResponse = webEx.Response as HttpWebResponse;
                                    // On 304 the existing file stays as it is and is protected
                                    // from cleanup. Any other failure leaves no new copy, and if
                                    // cleanup runs, the old file is deleted as well.
                                    if (imageResponse != null && imageResponse.StatusCode == HttpStatusCode.NotModified)
                                    {                                        
                                        notModifiedList.Add(fullImagePath);
                                        Log.Info("NotModified response for {0}", imageResponse.ResponseUri);
                                    }
                                    else
                                    {
                                        Log.Err("WEB EXCEPTION while downloading image: {0}", webEx.Message);
                                        imageError = true;
                                    }

                                }
                                catch (Exception imgEx)
                                {
                                    Log.Err("EXCEPTION while downloading image: {0}", imgEx.Message);
                                    imageError = true;
                                }

                                // Downloads fill 60 to 100 with integer division: with 3 images
                                // the reports are 73, 86 and 100. The loop body runs only for a
                                // non-empty list, so Count is never zero here.
                                _reportProgress(60 + ((++completed) * 40 / resp.images.Count));

                            }
                        }
                        else 
                            Log.Info("resp.images is null");

                        if (imageError == true)
                            Log.Err("Image download errors, get ready to see redX in Outlook instead of images!");

                        // Cleanup runs before the temp images are copied in and before signatures
                        // are saved, so it removes old files in the folder root without touching
                        // the new ones; subfolders are left alone.
                        if (resp.clean)
                        {
                            Log.Info("Cleaning up signatures.");
                            CleanupSignatures(notModifiedList);
                        }

                        // tempImagesPath is set only when the response carried an image list, so
                        // the copy happens only then.
                        if (!string.IsNullOrEmpty(tempImagesPath))
                        {
                            // copy image files from temp path to sig path
                            foreach (string file in Directory.GetFiles(tempImagesPath))
                            {
                                string dstImgFile = Path.Combine(_localPath, Path.GetFileName(file));

                                // move file to destination folder
                                File.Copy(file, dstImgFile, true);
                                
                                // carry ETag stream
                                var eTag = LoadETag(file);
                                if (!string.IsNullOrWhiteSpace(eTag)) {
                                    SaveETag(dstImgFile, eTag);
                                }

                                // remove file from temp folder
                                File.Delete(file);
                            }
                            Log.Info("Images copied from temporary directory");
                            // cleanup temp directory
                            Directory.Delete(tempImagesPath);
                        }


                        // Characters not allowed in file names are stripped, e.g. "Sales/EU"
                        // becomes "SalesEU". The name becomes the .htm, .txt and _files names and
                        // the value passed when setting defaults. A null signatures list throws
                        // here and ends as GeneralFail.
                        var invalidChars = Path.GetInvalidFileNameChars();
                        foreach (var sig in resp.signatures)
                            sig.Name = new string(sig.Name.Where(c => !invalidChars.Contains(c)).ToArray());

                        Log.Info("Saving signatures.");
                        foreach (var sig in resp.signatures)
                        {
                            SaveSignature(sig, resp.images, resp.vml);
                        }
                        // Only the first signature flagged DefaultNew is used; when none is
                        // flagged, an empty name is passed instead.
                        if (resp.setDefault)
                        {
                            var sigtmp = resp.signatures.FirstOrDefault(s => s.DefaultNew == true);
                            if (sigtmp != null)
                                LegacyHelpers.UpdateDefaultSignature(sigtmp.Name, LegacyHelpers.SignatureType.Default);
                            else
                                LegacyHelpers.UpdateDefaultSignature("", LegacyHelpers.SignatureType.Default);
                            Log.Info("Default NEW signature updated");
                        }
                        // Replies follow the same rule, using the first DefaultReply signature or
                        // an empty name.
                        if (resp.setReply)
                        {
                            var sigtmp = resp.signatures.FirstOrDefault(s => s.DefaultReply == true);
                            if (sigtmp != null)
                                LegacyHelpers.UpdateDefaultSignature(sigtmp.Name, LegacyHelpers.SignatureType.Reply);
                            else
                                LegacyHelpers.UpdateDefaultSignature("", LegacyHelpers.SignatureType.Reply);
                            Log.Info("Default REPLY signature updated");
                        }
                    }
                    else
                        Log.Info("resp.result is false");
                }  
            }
            catch (WebException webEx)
            {
                // Only 401 and 403 responses to the sync request end here early with their own
                // result codes.
                if (webEx.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse resp = webEx.Response as HttpWebResponse;
                    if (resp != null)
                    {
                        if (resp.StatusCode == HttpStatusCode.Unauthorized
                            || resp.StatusCode == HttpStatusCode.Forbidden) 
                        {
                            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                Log.Err("AUTH EXCEPTION: Unauthorized");
                                res.Result = SyncResult.AuthFail;
                            }
                            else
                            {
                                Log.Err("AUTH EXCEPTION: Forbidden");
                                res.Result = SyncResult.AuthForbidden;
                            }
                            res.Message = webEx.Message;
                            return res;

                        }
                    }
                }

                // Logs the message plus up to two levels of inner exception messages, which are
                // blank when absent.
                Log.Err("WEB EXCEPTION: {0} {1} {2}", webEx.Message, webEx.InnerException != null ? webEx.InnerException.Message : "", webEx.InnerException?.InnerException != null ? webEx.InnerException.InnerException.Message : "");
                // A protocol error with a response becomes ServerFail with a message such as
                // "ERROR NotFound: Not Found". Without a response, or for timeouts, name
                // resolution and other statuses, the result is ConnectionFail.
                if (webEx.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse resp = webEx.Response as HttpWebResponse;
                    if (resp != null)
                    {
                        res.Result = SyncResult.ServerFail;
                        res.Message = string.Format("ERROR {0}: {1}", resp.StatusCode, resp.StatusDescription);
                    }
                    else
                    {
                        res.Result = SyncResult.ConnectionFail;
                        res.Message = webEx.Message;
                    }
                }
                else
                {
                    res.Result = SyncResult.ConnectionFail;
                    res.Message = webEx.Message;
                }
            }
            catch (Exception ex)
            {

                // Message keeps only the outer exception text, while the log gets the whole chain
                // joined, e.g. "outer -|- inner".
                res.Message = ex.Message;
                res.Result = SyncResult.GeneralFail;
                var sb = new StringBuilder();
                sb.Append(ex.Message);
                while (ex.InnerException != null)
                {
                    sb.Append(" -|- ");
                    ex = ex.InnerException;
                    sb.Append(ex.Message);
                }
                Log.Critical("EXCEPTION: {0}", sb.ToString());
                return res;
            }

            // Reached on success and on ServerFail or ConnectionFail, since those catch paths do
            // not return.
            _reportProgress(100);
            Log.Info("SyncEngine.Run leave.");
            return res;
        }

        /// <summary>
        /// Deletes every file directly inside the signature folder except those whose full path
        /// exactly and case-sensitively equals an entry in preserveList; a null list deletes all of
        /// them. Subdirectories such as the VML _files folders are not entered.
        /// </summary>
        void CleanupSignatures(ICollection<string> preserveList = null)
        {
            if (!Directory.Exists(_localPath))
                return;
            foreach (var fileName in Directory.GetFiles(_localPath))
            {
                if (preserveList == null || !(preserveList.Any(n => n.Equals(fileName))))
                    File.Delete(fileName);
            }
        }

        /// <summary>
        /// Splits a CSS-like length into its leading number and the lowercased rest as the unit:
        /// "120PX" gives 120 and "px", "1.5em" gives 1.5 and "em". After the first other character
        /// everything goes to the unit, so "12px3" gives "px3". Null or empty input, or a number
        /// that fails decimal.TryParse under the current culture, leaves value at 0.
        /// </summary>
        void ParseLength(string s, out decimal value, out string unit)
        {
            value = 0;
            unit = string.Empty;
            if (!string.IsNullOrEmpty(s)) {
                string valueEx = string.Empty;
                bool unitStarted = false;
                for (int i = 0; i < s.Length; i++) {
                    if (!unitStarted && (Char.IsDigit(s[i]) || s[i] == '.')) {
                        // parsuj value
                        valueEx += s[i];
                    }
                    else {
                        // parsuj jednotku
                        unitStarted = true;
                        unit += Char.ToLower(s[i]);
                    }
                }
                decimal.TryParse(valueEx, out value);
            }
        }

        /// <summary>
        /// Save signature to local path.
        /// </summary>
        void SaveSignature(SignatureOutput sig, ICollection<ImageOutput> images, bool vml)
        {
            // In VML mode the HTML file is written only when both VMLHTML and VMLFileList are
            // non-empty, and sig.HTML is never used, so such a signature gets only its text file.
            // Outside VML mode, sig.HTML is written when not null.
            Log.Info("SaveSignature entering.");
                   

            if (vml)
            {
                if (!string.IsNullOrEmpty(sig.VMLHTML) && !string.IsNullOrEmpty(sig.VMLFileList))
                {
                    /* VML signature */
                    string filesSubDirPath = Path.Combine(_localPath, sig.Name + "_files");
                    // An existing _files folder is emptied rather than deleted, so the folder
                    // remains while its old files and subfolders are removed.
                    if (Directory.Exists(filesSubDirPath))
                    {
                        DirectoryInfo di = new DirectoryInfo(filesSubDirPath);
                        foreach (FileInfo file in di.GetFiles())
                        {
                            file.Delete();
                        }
                        foreach (DirectoryInfo dir in di.GetDirectories())
                        {
                            dir.Delete(true);
                        }
                    }
                    else
                    {
                        Directory.CreateDirectory(filesSubDirPath);
                    }

                    //filelist.xml
                    string dstFileList = Path.Combine(filesSubDirPath, "FileList.xml");
                    // The {{signature_filename}} placeholder is filled with the sanitized
                    // signature name, here and in the HTML below.
                    var vmlFileList = sig.VMLFileList.Replace("{{signature_filename}}", sig.Name);
                    // UTF-16 little-endian with a byte order mark, throwing on invalid characters;
                    // every signature file in this method uses the same encoding.
                    File.WriteAllText(dstFileList, vmlFileList, new UnicodeEncoding(false, true, true));
                    Log.Info("VML filelist \"{1}\" saved to \"{0}\"", dstFileList, vmlFileList);

                    var vmlHtmlStr = sig.VMLHTML;
                    vmlHtmlStr = vmlHtmlStr.Replace("{{signature_filename}}", sig.Name);
                    // always copy images of same size, update if needed; a reply without an
                    // image list has none to copy
                    foreach (var image in images ?? Enumerable.Empty<ImageOutput>())
                    {
                        string dstImgSrcFile = Path.Combine(_localPath, image.Name);
                        // Both checks are needed: the name must stay inside the signature folder,
                        // where the image was placed, and inside the _files folder it is copied
                        // to.
                        if (!IsPathInside(_localPath, dstImgSrcFile)
                            || !IsPathInside(filesSubDirPath, Path.Combine(filesSubDirPath, image.Name)))
                        {
                            Log.Warn("Skipping image with invalid name \"{0}\"", image.Name);
                            continue;
                        }
                        // Images missing from the signature folder, e.g. after a failed download,
                        // are skipped, and their size placeholder stays unreplaced.
                        if (File.Exists(dstImgSrcFile))
                        {
                            string dstImgFile = Path.Combine(filesSubDirPath, image.Name);
                            var srcImgInfo = new FileInfo(dstImgSrcFile);
                            var dstImgInfo = new FileInfo(dstImgFile);
                            // Copies when the _files copy is missing, when either file lacks an
                            // ETag stream, or when the two stream info objects do not compare
                            // Equal; otherwise the existing copy is kept.
                            if (!File.Exists(dstImgFile) 
                                    || !dstImgInfo.AlternateDataStreamExists(ETAG_NTFS_STREAM_NAME) 
                                    || !srcImgInfo.AlternateDataStreamExists(ETAG_NTFS_STREAM_NAME) 
                                    || !dstImgInfo.GetAlternateDataStream(ETAG_NTFS_STREAM_NAME).Equals(srcImgInfo.GetAlternateDataStream(ETAG_NTFS_STREAM_NAME)))
                            {                                     
                                File.Copy(dstImgSrcFile, dstImgFile, true);
                            }
                            if (image.Properties != null)
                            {
                                string imgHeight = image.Properties.Where(p => p.Name == "height").Select(p => p.Value).FirstOrDefault();
                                string imgWidth = image.Properties.Where(p => p.Name == "width").Select(p => p.Value).FirstOrDefault();
                                // The size is computed, and the placeholder replaced, only when at
                                // least one value is missing; when both are given, the placeholder
                                // stays in the HTML.
                                if (string.IsNullOrEmpty(imgHeight) || string.IsNullOrEmpty(imgWidth))
                                {
                                    Log.Info("Calculating size \"{0}\" ", dstImgFile);
                                    try
                                    {
                                        using (FileStream fstream = new FileStream(dstImgFile, FileMode.Open, FileAccess.Read))
                                        using (Image img = Image.FromStream(fstream))                                        
                                        {
                                            // Both missing: the copied file's pixel dimensions are
                                            // used, e.g. a 200x100 image gives height 100px and
                                            // width 200px.
                                            if (string.IsNullOrEmpty(imgHeight) && string.IsNullOrEmpty(imgWidth))
                                            {
                                                imgHeight = string.Format("{0}px", img.Height);
                                                imgWidth = string.Format("{0}px", img.Width);
                                            }
                                            else if (!string.IsNullOrEmpty(imgHeight))
                                            {
                                                // Only the height is known: the width keeps the
                                                // aspect ratio, e.g. "60px" on a 200x100 image gives
                                                // 60*200/100 = "120px", formatted with at most two
                                                // decimals.
                                                decimal height;
                                                string heightUnit;
                                                ParseLength(imgHeight, out height, out heightUnit);
                                                imgWidth = string.Format("{0:0.##}{1}", height * img.Width / img.Height, heightUnit);
                                            }
                                            else if (!string.IsNullOrEmpty(imgWidth))
                                            {
                                                // Only the width is known: e.g. "100px" on a 200x100
                                                // image gives a height of 100*100/200 = "50px".
                                                decimal width;
                                                string widthUnit;
                                                ParseLength(imgWidth, out width, out widthUnit);
                                                imgHeight = string.Format("{0:0.##}{1}", width * img.Height / img.Width, widthUnit);
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // A file that cannot be read as an image is only logged;
                                        // the replacement still runs with whatever values were
                                        // found, which may be empty.
                                        Log.Info("Error calculating size \"{0}\": {1} ", dstImgFile, e.Message);
                                    }
                                    vmlHtmlStr = vmlHtmlStr.Replace("/*{{size:" + image.Name + "}}*/", "height: " + imgHeight +"; width: " + imgWidth + ";");
                                }
                            }
                        }
                    }
                    string dstHtmlFile = Path.Combine(_localPath, sig.Name + ".htm");
                    File.WriteAllText(dstHtmlFile, vmlHtmlStr, new UnicodeEncoding(false, true, true));
                    Log.Info("VML \"{1}\" saved to \"{0}\"", dstHtmlFile, vmlHtmlStr);
                }
            }
            else if (sig.HTML != null)
            {
                /* Normal HTML signature */
                string dstHtmlFile = Path.Combine(_localPath, sig.Name) + ".htm";
                File.WriteAllText(dstHtmlFile, sig.HTML, new UnicodeEncoding(false, true, true));
                Log.Info("HTML \"{1}\" saved to \"{0}\"", dstHtmlFile, sig.HTML);
            }

            // The text file is written in both modes whenever sig.Text is not null.
            if (sig.Text != null)
            {
                /* Text signature */
                string dstTextFile = Path.Combine(_localPath, sig.Name) + ".txt";
                File.WriteAllText(dstTextFile, sig.Text, new UnicodeEncoding(false, true, true));
                Log.Info("TEXT \"{1}\" saved to \"{0}\"", dstTextFile, sig.Text);
            }
            Log.Info("SaveSignature leave.");
        }

        /// <summary>
        /// Downloads one image into dstPath under its own name, sending If-None-Match when an ETag
        /// is given. A 304 or any other HTTP failure is thrown by DownloadFile before any ETag is
        /// saved.
        /// </summary>
        void DownloadImage(ImageOutput img, WebClient client, string dstPath, string existingETag = null)
        {           

            Log.Info("Downloading image from \"{0}\"", img.Url);

            // use a temporary image for download as the downloads takes
            // time we do not want to block outlook from reading in the images
            // when openning new signatures
            string tgtImageFile = Path.Combine(dstPath, img.Name);
            if (!IsPathInside(dstPath, tgtImageFile))
                throw new IOException(string.Format("Invalid image name \"{0}\"", img.Name));

            // if existing ETag exist in alternate data stream
            // use it for the request that WebClient sends with If-None-Match header value
        
            if (existingETag != null) {
                // The header is set or cleared on each call because the same client's headers
                // persist across downloads; a leftover value would send one image's ETag with
                // another image's request.
                client.Headers["If-None-Match"] = existingETag;
            }
            else {
                // client keeps header object for multiple requests, need to release past headers if needed
                client.Headers.Remove("If-None-Match");
            }            
            
            client.DownloadFile(img.Url, tgtImageFile);

            // save ETag value from server            
            var newETag = client.ResponseHeaders["ETag"];

            // A blank or missing ETag header leaves the file without a stream, so the next run
            // requests that image unconditionally.
            if (!string.IsNullOrWhiteSpace(newETag))
            {
                SaveETag(tgtImageFile, newETag);
            }

            Log.Info("Done downloading");

        }

        /// <summary>
        /// Resolves both paths and compares the prefix case-insensitively. The separator appended
        /// to the base keeps "C:\Sig" from matching "C:\Signatures\a.png", and "..\a.png" under
        /// "C:\Sig" resolves to "C:\a.png" and fails. An empty base means the current directory.
        /// </summary>
        private static bool IsPathInside(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the ETag plus a line break into the file's alternate stream; failures are only
        /// logged and never reach the caller.
        /// </summary>
        private void SaveETag(string path, string etag) {
            try {
                // NTFS Alternate Data Stream containing ETag value for future request re-using
                using (var stream = FileSystem.GetAlternateDataStream(new FileInfo(path), ETAG_NTFS_STREAM_NAME).OpenWrite())
                using (var streamWriter = new StreamWriter(stream)) {
                    streamWriter.WriteLine(etag);
                }
            }
            catch (Exception ex) {
                Log.Warn("EXCEPTION: Can't save ETag stream for file {0}, error: {1}", path, ex.Message);
            }
        }

        /// <summary>
        /// Returns the first line of the ETag stream, or null when the stream is missing or cannot
        /// be read.
        /// </summary>
        private string LoadETag(string path) {
            try {
                FileInfo fileInfo = new FileInfo(path);

                // check if there is a stream
                if (fileInfo.AlternateDataStreamExists(ETAG_NTFS_STREAM_NAME) == false) {
                    // no stream we can use
                    return null;
                }    

                // use ETag from Alternate data stream from local file for sending to server, server return "not modified" when value seemed unchanged
                using (var stream = fileInfo.GetAlternateDataStream(ETAG_NTFS_STREAM_NAME).OpenRead())
                using (var streamReader = new StreamReader(stream)) {
                    return streamReader.ReadLine();
                }
            }
            catch (System.Exception ex) {
                Log.Warn("EXCEPTION: Can't load ETag stream for file {0}, error: {1}", path, ex.Message);
            }

            return null;
        }
    }
}

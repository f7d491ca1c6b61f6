/*
 * Lets COM clients run assembly operations. Each method except one builds a single controller from
 * the QA_Assembling namespace and calls its Assemble method. Flag arguments are turned into
 * AssembleMode and AssembleLocation values before a controller is built. The class keeps no
 * fields, so calls share no state and need no set order. GetUrlData instead downloads a URL's body
 * as text.
 */
using QA_Assembling;     
using System; 
using System.Runtime.InteropServices;   
using System.Text; 
using System.IO; 
using System.Net;   
namespace QA_Assembling_COM 
{   
  /// <summary>
  /// With ClassInterfaceType.None, COM clients see only the members of _Assembling and no generated
  /// class interface.
  /// </summary>
  [ClassInterface(ClassInterfaceType.None)] 
  [ProgId("QA_Assembling.Assembling")]  
  [Guid("473C269D-E629-4fb2-B978-68C48DBE4346")]
  public class Assembling : QA_Assembling_COM._Assembling  { 
    public void AssemblePage(string customerCode, int pageId, bool firstInBatch) { 
      var ac = new AssemblePageController(pageId, customerCode, firstInBatch); 
      ac.Assemble(); 
    } 
    /// <summary>
    /// The selectedObjects string is not parsed here; the controller receives it unchanged.
    /// </summary>
    public void AssembleSelectedObjects(string customerCode, string selectedObjects) { 
      var ac = new AssembleSelectedObjectsController(selectedObjects, customerCode); 
      ac.Assemble(); 
    } 
    public void AssembleFormatForNotification(string connectionParameter, int formatId, bool isCustomerCode, bool isFixedLocation, bool fixedLive) { 
      AssembleFormatController ac;
      // fixedLive matters only when isFixedLocation is true: true gives Live and false gives
      // Staging. Otherwise the constructor gets no location argument.
      if (isFixedLocation)
      {
          ac = new AssembleFormatController(formatId, AssembleMode.Notification, connectionParameter, isCustomerCode, fixedLive ? AssembleLocation.Live : AssembleLocation.Staging);
      }
      else
      {
          ac = new AssembleFormatController(formatId, AssembleMode.Notification, connectionParameter, isCustomerCode); 
      }
      ac.Assemble(); 
    } 
    public void AssembleFormatForPreview(string customerCode, int formatId, bool replaceFilter, bool showAll) { 
      // With replaceFilter false the mode is Live whatever showAll is. With replaceFilter true,
      // showAll true gives PreviewShowAll and false gives PreviewSupressFilter.
      AssembleMode mode = replaceFilter
        ? showAll ? AssembleMode.PreviewShowAll : AssembleMode.PreviewSupressFilter
        : AssembleMode.Live;
      var ac = new AssembleFormatController(formatId, mode, customerCode); 
      ac.Assemble(); 
    } 
    public void AssembleFormatForGlobalCss(string customerCode, int formatId) { 
      var ac = new AssembleFormatController(formatId, AssembleMode.ForEntireCss, customerCode); 
      ac.Assemble(); 
    } 
    public void AssemblePageObjects(string customerCode, int pageId) { 
      var ac = new AssemblePageObjectsController(pageId, customerCode); 
      ac.Assemble(); 
    } 
    public void AssembleTemplateObjects(string customerCode, int templateId) { 
      var ac = new AssembleTemplateObjectsController(templateId, customerCode); 
      ac.Assemble(); 
    } 
    public string GetUrlData(string url) { 
      var request = WebRequest.Create(url); 
      // Sends the Windows credentials of the current security context, so servers that require
      // integrated authentication accept the request.
      request.Credentials = CredentialCache.DefaultCredentials; 
      // GetResponse throws WebException on an error status, and nothing here catches it, so the
      // failure goes back to the COM caller.
      using (var response = (HttpWebResponse)request.GetResponse()) { 
        var stream = response.GetResponseStream(); 
        // A response that names no charset is read as UTF-8.
        var sr = new StreamReader(stream, String.IsNullOrEmpty(response.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(response.CharacterSet)); 
        var ret = sr.ReadToEnd();
        sr.Close();
        stream.Close();
        return ret; 
      } 
    } 
    public void AssembleContents(string customerCode, string sqlMetalPath, int siteId) { 
      var ac = new AssembleContentsController(siteId, sqlMetalPath, customerCode); 
      ac.Assemble(); 
    } 
  } 
  [Guid("1A5A8DDB-3023-4020-99B8-1C798C0B794B")] 
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)] 
  public interface _Assembling  { 
    [DispId(1)] 
    void AssemblePage(string customerCode, int pageId, bool firstInBatch); 
    [DispId(2)] 
    void AssembleSelectedObjects(string customerCode, string selectedObjects); 
    [DispId(3)] 
    void AssembleFormatForNotification(string connectionParameter, int formatId, bool isCustomerCode, bool isFixedLocation, bool fixedLive); 
    [DispId(4)] 
    void AssembleFormatForPreview(string customerCode, int formatId, bool replaceFilter, bool showAll); 
    [DispId(5)] 
    void AssembleFormatForGlobalCss(string customerCode, int formatId); 
    [DispId(6)] 
    void AssemblePageObjects(string customerCode, int pageId); 
    [DispId(7)] 
    void AssembleTemplateObjects(string customerCode, int templateId); 
    [DispId(8)] 
    string GetUrlData(string url); 
    [DispId(9)] 
    void AssembleContents(string customerCode, string sqlMetalPath, int siteId); 
  } 
}       

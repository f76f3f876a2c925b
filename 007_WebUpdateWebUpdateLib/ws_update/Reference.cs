namespace WebUpdate.WebUpdateLib.ws_update {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    using System.Web.Services;
    
    /// <summary>
    /// SOAP client of the update web service. Its address is the setting WebUpdateLib_ws_update_Update.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="UpdateSoap", Namespace="http://www.braremex.de/")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(UpdateInfos))]
    public partial class Update : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public Update() {
            this.Url = global::WebUpdate.WebUpdateLib.Properties.Settings.Default.WebUpdateLib_ws_update_Update;
        }
        
        /// <summary>
        /// All files of an application (UpdateInfos with filepath and time); null if the application is unknown.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.braremex.de/GetAllUpdateInfosCompressed", RequestNamespace="http://www.braremex.de/", ResponseNamespace="http://www.braremex.de/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public object[] GetAllUpdateInfosCompressed(string softname) {
            object[] results = this.Invoke("GetAllUpdateInfosCompressed", new object[] {
                        softname});
            return ((object[])(results[0]));
        }
        
        /// <summary>
        /// One file of an application (filepath with '/'), with its bytes in bin and its time.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.braremex.de/GetFileCompressed", RequestNamespace="http://www.braremex.de/", ResponseNamespace="http://www.braremex.de/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public UpdateInfos GetFileCompressed(string softname, string filepath) {
            object[] results = this.Invoke("GetFileCompressed", new object[] {
                        softname,
                        filepath});
            return ((UpdateInfos)(results[0]));
        }
    }
}

using System;
using System.CodeDom.Compiler;

using System.Diagnostics;
using System.ComponentModel;
using System.Web.Services.Protocols;

namespace WebUpdate.BootStrap.ws_update
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void GetFileCompressedCompletedEventHandler(object sender, GetFileCompressedCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetFileCompressedCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {

        private GetFileCompressedResult resultsField;

        internal GetFileCompressedCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            :
                base(exception, cancelled, userState)
        {
            this.resultsField = ((GetFileCompressedResult)(results[0]));
        }

        /// <remarks/>
        public GetFileCompressedResult Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return this.resultsField;
            }
        }
    }
}

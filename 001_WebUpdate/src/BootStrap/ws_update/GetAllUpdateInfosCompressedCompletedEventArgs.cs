using System;
using System.CodeDom.Compiler;

using System.Diagnostics;
using System.ComponentModel;
using System.Web.Services.Protocols;

namespace WebUpdate.BootStrap.ws_update
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void GetAllUpdateInfosCompressedCompletedEventHandler(object sender, GetAllUpdateInfosCompressedCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetAllUpdateInfosCompressedCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {

        private object[] resultsField;

        internal GetAllUpdateInfosCompressedCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            :
                base(exception, cancelled, userState)
        {
            this.resultsField = results;
        }

        /// <remarks/>
        public object[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((object[])(this.resultsField[0]));
            }
        }
    }
}

using System;
using System.Text.RegularExpressions;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    /// <summary>
    /// Dialog for a phone number clean-up rule: the Display properties hold the edits and drive the
    /// preview, and the plain ones take the values only on OK.
    /// </summary>
    public class ImportUserPhoneRegex : ViewModelBase
    {
        #region Consts

        /// <summary>
        ///     The <see cref="TakeFirst" /> property's name.
        /// </summary>
        public const string TakeFirstPropertyName = "TakeFirst";

        /// <summary>
        ///     The <see cref="TakeFirstDisplay" /> property's name.
        /// </summary>
        public const string TakeFirstDisplayPropertyName = "TakeFirstDisplay";

        /// <summary>
        ///     The <see cref="TakeLast" /> property's name.
        /// </summary>
        public const string TakeLastPropertyName = "TakeLast";

        /// <summary>
        ///     The <see cref="TakeLastDisplay" /> property's name.
        /// </summary>
        public const string TakeLastDisplayPropertyName = "TakeLastDisplay";

        /// <summary>
        ///     The <see cref="RegExpr" /> property's name.
        /// </summary>
        public const string RegExprPropertyName = "RegExpr";

        /// <summary>
        ///     The <see cref="RegExprDisplay" /> property's name.
        /// </summary>
        public const string RegExprDisplayPropertyName = "RegExprDisplay";

        /// <summary>
        ///     The <see cref="RegExprReplaceDisplay" /> property's name.
        /// </summary>
        public const string RegExprReplaceDisplayPropertyName = "RegExprReplaceDisplay";

        /// <summary>
        ///     The <see cref="RegExprReplace" /> property's name.
        /// </summary>
        public const string RegExprReplacePropertyName = "RegExprReplace";

        /// <summary>
        ///     The <see cref="RegExprValid" /> property's name.
        /// </summary>
        public const string RegExprValidPropertyName = "RegExprValid";

        /// <summary>
        ///     The <see cref="PreviewBefore" /> property's name.
        /// </summary>
        public const string PreviewBeforePropertyName = "PreviewBefore";

        /// <summary>
        ///     The <see cref="PreviewAfter" /> property's name.
        /// </summary>
        public const string PreviewAfterPropertyName = "PreviewAfter";

        #endregion

        #region fields

        private int _takeFirst;

        private int _takeFirstDisplay;

        private int _takeLast;

        private int _takeLastDisplay;

        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;

        private string _regexpr;

        private string _regExprDisplay;

        private string _regExprReplaceDisplay;

        private string _regExprReplace;

        private string _previewBefore;

        private string _previewAfter;
        #endregion fields

        #region Properties



        /// <summary>
        ///     Sets and gets the TakeFirst property.
        ///     Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public int TakeFirst
        {
            get { return _takeFirst; }

            set
            {
                if (_takeFirst == value)
                {
                    return;
                }

                _takeFirst = value;
                RaisePropertyChanged(TakeFirstPropertyName);
            }
        }

        /// <summary>
        ///     Sets and gets the TakeFirstDisplay property.
        ///     Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public int TakeFirstDisplay
        {
            get { return _takeFirstDisplay; }

            set
            {
                if (_takeFirstDisplay == value)
                {
                    return;
                }

                _takeFirstDisplay = value;
                RaisePropertyChanged(TakeFirstDisplayPropertyName);
                UpdatePreview();
            }
        }

        /// <summary>
        ///     Sets and gets the TakeLast property.
        ///     Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public int TakeLast
        {
            get { return _takeLast; }

            set
            {
                if (_takeLast == value)
                {
                    return;
                }

                _takeLast = value;
                RaisePropertyChanged(TakeLastPropertyName);
            }
        }

        /// <summary>
        ///     Sets and gets the TakeLastDisplay property.
        ///     Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public int TakeLastDisplay
        {
            get { return _takeLastDisplay; }

            set
            {
                if (_takeLastDisplay == value)
                {
                    return;
                }

                _takeLastDisplay = value;
                RaisePropertyChanged(TakeLastDisplayPropertyName);
                UpdatePreview();
            }
        }
        
        /// <summary>
        /// OK copies the edited values into the stored ones.
        /// </summary>
        public RelayCommand OkCommand
        {
            get { return _okCommand ?? (_okCommand = new RelayCommand(ExecuteOkCommand)); }
        }

        private void ExecuteOkCommand()
        {
            TakeFirst = TakeFirstDisplay;
            TakeLast = TakeLastDisplay;
            // An invalid pattern is not accepted, so the last valid RegExpr stays in place.
            if (RegExprValid)
            {
                RegExpr = RegExprDisplay;
            }
            // A blank replacement leaves the previous RegExprReplace in place. Backslash group
            // references such as \1 become .NET $1.
            if(string.IsNullOrWhiteSpace(RegExprReplaceDisplay) == false)
            {
                // Aastra Format \0
                // .NET Format $0
                RegExprReplace = RegExprReplaceDisplay.Replace("\\", "$");
            }
            
        }
        
        public RelayCommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new RelayCommand(ExecuteCancelCommand)); }
        }

        /// <summary>
        /// Cancel resets the edit fields from the stored values, which updates the preview through
        /// the setters.
        /// </summary>
        private void ExecuteCancelCommand()
        {
            TakeFirstDisplay = TakeFirst;
            TakeLastDisplay = TakeLast;
            RegExprDisplay = RegExpr;
            RegExprReplaceDisplay = RegExprReplace;
        }
        
        /// <summary>
        ///     Sets and gets the RegExpr property.
        ///     Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public string RegExpr
        {
            get { return _regexpr; }

            set
            {
                if (_regexpr == value)
                {
                    return;
                }

                _regexpr = value;
                RaisePropertyChanged(RegExprPropertyName);
            }
        }

        /// <summary>
        ///     Sets and gets the RegExprDisplay property.
        ///     Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public string RegExprDisplay
        {
            get { return _regExprDisplay; }

            set
            {
                if (_regExprDisplay == value)
                {
                    return;
                }

                _regExprDisplay = value;
                RaisePropertyChanged(RegExprDisplayPropertyName);
                // The preview runs before RegExprValid is updated; UpdatePreview builds the
                // pattern again itself and does not depend on the flag.
                UpdatePreview();
                try
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // The Regex is built only to check the pattern; a blank pattern counts as
                        // valid and means no regex.
                        new Regex(value);
                        RegExprValid = true;
                    }
                    else
                    {
                        RegExprValid = true;
                    }
                }
                catch
                {
                    RegExprValid = false;
                }
            }
        }

        /// <summary>
        ///     Sets and gets the RegExprReplaceDisplay property.
        ///     Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public string RegExprReplaceDisplay
        {
            get { return _regExprReplaceDisplay; }

            set
            {
                if (_regExprReplaceDisplay == value)
                {
                    return;
                }

                _regExprReplaceDisplay = value;
                RaisePropertyChanged(RegExprReplaceDisplayPropertyName);
                UpdatePreview();
            }
        }

        /// <summary>
        ///     Sets and gets the RegExprReplace property.
        ///     Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public string RegExprReplace
        {
            get { return _regExprReplace; }

            set
            {
                if (_regExprReplace == value)
                {
                    return;
                }

                _regExprReplace = value;
                RaisePropertyChanged(RegExprReplacePropertyName);
            }
        }

        /// <summary>
        ///     Sets and gets the RegExprValid property.
        ///     Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        private bool _regExprValid = true;
        public bool RegExprValid
        {
            get { return _regExprValid; }
            set
            {
                if (_regExprValid == value)
                {
                    return;
                }

                _regExprValid = value;
                RaisePropertyChanged(RegExprValidPropertyName);
            }
        }

        /// <summary>
        ///     Sets and gets the PreviewBefore property.
        ///     Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public string PreviewBefore
        {
            get { return _previewBefore; }

            set
            {
                if (_previewBefore == value)
                {
                    return;
                }

                _previewBefore = value;
                RaisePropertyChanged(PreviewBeforePropertyName);
                UpdatePreview();
            }
        }

        /// <summary>
        ///     Sets and gets the PreviewAfter property.
        ///     Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public string PreviewAfter
        {
            get { return _previewAfter; }

            set
            {
                if (_previewAfter == value)
                {
                    return;
                }

                _previewAfter = value;
                RaisePropertyChanged(PreviewAfterPropertyName);
            }
        }
        #endregion

        #region constructor
        /// <summary>
        ///     Initializes a new instance of the ImportUserPhoneRegex class.
        /// </summary>
        public ImportUserPhoneRegex()
        {
            if (IsInDesignMode)
            {
                // Code runs in Blend --> create design time data.
            }
        }

        public override void Cleanup()
        {
            // Clean own resources if needed
            base.Cleanup();
        }
        #endregion //constructor




        #region logic

        /// <summary>
        /// Preview text: the first TakeFirstDisplay characters, then the regex match or its
        /// replacement, then the last TakeLastDisplay characters. Example: for "0123456" with first
        /// 2, last 3 and no regex, the result is "01" + "456" = "01456".
        /// </summary>
        internal void UpdatePreview()
        {
            if(string.IsNullOrWhiteSpace(PreviewBefore) == false)
            {
                int fi = TakeFirstDisplay;
                int la = TakeLastDisplay;
                string replace = null;
                Regex re = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(RegExprDisplay))
                    {
                        re = new Regex(RegExprDisplay);
                    }
                    else
                    {
                        re = null;
                    }
                    replace = RegExprReplaceDisplay;
                }
                catch
                {
                    // An invalid pattern falls back to .*, which copies the whole input into the
                    // middle part without replacement.
                    re = new Regex(@".*");
                    replace = null;
                }

                // Aastra Format \0
                // .NET Format $0
                if (string.IsNullOrWhiteSpace(replace) == false)
                {
                    replace = replace.Replace("\\", "$");
                }

                PreviewAfter = "";
                // Each end part is skipped when the input is shorter than the count. A negative
                // count makes Substring throw here.
                if (PreviewBefore.Length >= fi)
                {
                    PreviewAfter += PreviewBefore.Substring(0, fi);
                }
                if (null != re && re.IsMatch(PreviewBefore))
                {
                    if (string.IsNullOrWhiteSpace(replace))
                    {
                        // With no replacement, only the first match is kept. With a replacement,
                        // Regex.Replace returns the whole input with every match replaced.
                        PreviewAfter += re.Match(PreviewBefore).Value;
                    }
                    else
                    {
                        PreviewAfter += re.Replace(PreviewBefore, replace);
                    }
                }
                if (PreviewBefore.Length >= la)
                {
                    PreviewAfter += PreviewBefore.Substring(PreviewBefore.Length - la, la);
                }
            }

        }

        
        #endregion

    }

}

/*
 * A step-by-step wizard window that shows one page at a time in contentGrid: an introduction page,
 * one or more configuration pages, a confirmation page, a progress page and a results page. The
 * Back, Next and Finish handlers and the tree view on the side all change currentComponent and
 * swap the page in the grid, and updateButtons then sets which buttons and tree items are enabled.
 * Finish on the confirmation page calls startProcedure on the progress component, which reports
 * completion through finishProcess. Cancelling a running procedure calls cancelProcedure on a
 * worker thread while a modal dialog waits, and the result is sent back to the UI thread.
 * Messenger wait-screen messages are counted so the progress area stays visible until every Show
 * has a matching Close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog
{
    public partial class ProcedureDialog : Window, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Used as Messenger tokens, so a Send under one value reaches only handlers registered
        /// under that same value.
        /// </summary>
        public enum MessageType
        {
            ShowWizardWaitScreen,
            CloseWizardWaitScreen
        };

        /// <summary>
        /// ShowWizardWaitScreen MessageHelper
        /// </summary>
        public static class ShowWizardWaitScreen
        {
            /// <summary>
            /// Broadcasts an empty string, which OnShowWaitScreen ignores. In an open dialog each
            /// Send adds one to asynchProcesses and shows the progress area.
            /// </summary>
            public static void Send()
            {
                Messenger.Default.Send<String>(String.Empty, ProcedureDialog.MessageType.ShowWizardWaitScreen);
            }

            public static void Register(Object recipient, Action<String> action)
            {
                Messenger.Default.Register<String>(recipient, ProcedureDialog.MessageType.ShowWizardWaitScreen, action);
            }

            /// <summary>
            /// No token is passed to Unregister, so the registration is found by recipient and
            /// action.
            /// </summary>
            public static void Unregister(Object recipient, Action<String> action)
            {
                Messenger.Default.Unregister<String>(recipient, action);
            }
        }

        /// <summary>
        /// CloseWizardWaitScreen MessageHelper
        /// </summary>
        public static class CloseWizardWaitScreen
        {
            public static void Send()
            {
                // Each Send should pair with an earlier ShowWizardWaitScreen.Send; the dialog
                // hides the progress area only when the count of unmatched Shows reaches zero.
                Messenger.Default.Send<String>(String.Empty, ProcedureDialog.MessageType.CloseWizardWaitScreen);
            }

            public static void Register(Object recipient, Action<String> action)
            {
                Messenger.Default.Register<String>(recipient, ProcedureDialog.MessageType.CloseWizardWaitScreen, action);
            }

            public static void Unregister(Object recipient, Action<String> action)
            {
                Messenger.Default.Unregister<String>(recipient, action);
            }
        }



        /// <summary>
        /// These three text setters raise PropertyChanged only when the value actually changes.
        /// </summary>
        private string m_caption = "Wizard";
        public string Caption
        {
            get
            {
                return m_caption;
            }

            set
            {
                if (m_caption != value)
                {
                    m_caption = value;
                    OnPropertyChanged("Caption");
                }
            }
        }

        private string m_headline = "Default Heading";
        public string Headline
        {
            get
            {
                return m_headline;
            }
            set
            {
                if (m_headline != value)
                {
                    m_headline = value;
                    OnPropertyChanged("Headline");
                }
            }
        }

        private string m_message = "This dialog does nothing by default. Please consult the user documentation.";
        public string Message
        {
            get
            {
                return m_message;
            }
            set
            {
                if (m_message != value)
                {
                    m_message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// If nothing has subscribed, no event is raised.
        /// </summary>
        protected void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Unlike the text properties above, the progress setters raise PropertyChanged on every
        /// assignment, even when the value is the same.
        /// </summary>
        private int m_iProgressMin = 0;
        public int ProgressMin
        {
            get
            {
                return m_iProgressMin;
            }

            set
            {
                m_iProgressMin = value;
                OnPropertyChanged("ProgressMin");
            }
        }

        private int m_iProgressMax = 100;
        public int ProgressMax
        {
            get
            {
                return m_iProgressMax;
            }
            set
            {
                m_iProgressMax = value;
                OnPropertyChanged("ProgressMax");
            }
        }

        private int m_iProgressValue = 0;
        public int ProgressValue
        {
            get
            {
                return m_iProgressValue;
            }

            set
            {
                m_iProgressValue = value;
                OnPropertyChanged("ProgressValue");
            }
        }

        private string m_sProgressMessage = "In Progress";
        public string ProgressMessage
        {
            get
            {
                return m_sProgressMessage;
            }
            set
            {
                m_sProgressMessage = value;
                OnPropertyChanged("ProgressMessage");
            }
        }

        private bool m_bProgressVisible = false;
        /// <summary>
        /// Master switch for the progress area. The three getters below AND their own flag with
        /// this one, so this setter also raises their notifications to keep bindings current.
        /// </summary>
        public bool ProgressVisible
        {
            get
            {
                return m_bProgressVisible;
            }
            set
            {
                m_bProgressVisible = value;
                OnPropertyChanged("ProgressVisible");
                OnPropertyChanged("ProgressMessageVisible");
                OnPropertyChanged("ProgressBarVisible");
                OnPropertyChanged("ProgressMinMaxVisible");
            }
        }

        private bool m_bProgressMessageVisible = true;
        /// <summary>
        /// Example: with the flag at its default of true and ProgressVisible false, the getter
        /// returns false; it returns true only once ProgressVisible is true.
        /// </summary>
        public bool ProgressMessageVisible
        {
            get
            {
                return m_bProgressMessageVisible && ProgressVisible;
            }
            set
            {
                m_bProgressMessageVisible = value;
                OnPropertyChanged("ProgressMessageVisible");
                OnPropertyChanged("ProgressVisible");
            }
        }

        private bool m_bProgressBarVisible = true;
        public bool ProgressBarVisible
        {
            get
            {
                return m_bProgressBarVisible && ProgressVisible;
            }
            set
            {
                m_bProgressBarVisible = value;
                OnPropertyChanged("ProgressBarVisible");
                OnPropertyChanged("ProgressVisible");
            }
        }
        /// <summary>
        /// This one starts hidden, unlike the message and the bar, so by default min/max labels
        /// don't appear even when progress is visible.
        /// </summary>
        private bool m_bProgressMinMaxVisible = false;
        public bool ProgressMinMaxVisible
        {
            get
            {
                return m_bProgressMinMaxVisible && ProgressVisible;
            }
            set
            {
                m_bProgressMinMaxVisible = value;
                OnPropertyChanged("ProgressMinMaxVisible");
                OnPropertyChanged("ProgressVisible");
            }
        }

        private bool m_bProgressContinuous = true;
        public bool ProgressContinuous
        {
            get
            {
                return m_bProgressContinuous;
            }

            set
            {
                m_bProgressContinuous = value;
                OnPropertyChanged("ProgressContinuous");
            }
        }

        /// <summary>
        /// The five page slots. Pages are compared by reference throughout, so one component
        /// instance should fill only one slot.
        /// </summary>
        private IProcedureComponent introductionComponent;
        private List<IProcedureComponent> configurationComponents;
        private IProcedureComponent confirmationComponent;
        private IProcedureProcessComponent progressComponent;
        private IProcedureComponent resultsComponent;

        /// <summary>
        /// Page now shown in contentGrid. The navigation handlers and updateButtons all branch on
        /// this field.
        /// </summary>
        private IProcedureComponent currentComponent;
        /// <summary>
        /// Set by finishProcess or by Finish on the results page. Once it is set, Cancel and window
        /// close no longer ask for confirmation.
        /// </summary>
        private bool procedureComplete = false;
        /// <summary>
        /// True from startProcedure until finishProcess. While it is true, Cancel and close go
        /// through cancelProcedure instead of simply closing.
        /// </summary>
        private bool processing = false;
        /// <summary>
        /// Set just before a Close call that should skip every prompt in Window_Closing.
        /// </summary>
        private bool closeConfirmed = false;
        private bool disposed = false;

        /// <summary>
        /// When true, Finish on the confirmation page asks for a Yes before the procedure starts.
        /// </summary>
        public bool ShowProcessWarning { get; set; }

        /// <summary>
        /// Modal dialog shown while the worker thread runs cancelProcedure; waitForCancel hides it
        /// and Dispose closes it.
        /// </summary>
        private TryCancelDialog cancelDialog;

        /// <summary>
        /// Parameterless signature used to pass Hide, Close and waitForCancelFail to
        /// Dispatcher.Invoke.
        /// </summary>
        private delegate void RefreshDelegate();

        /// <summary>
        /// Builds only the XAML; every component field stays null.
        /// </summary>
        public ProcedureDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every page component must also be a UserControl, because each one is cast to UserControl
        /// when added to contentGrid.
        /// </summary>
        public ProcedureDialog(string title, IProcedureComponent introductionComponent, List<IProcedureComponent> configurationComponents, IProcedureComponent confirmationComponent, IProcedureProcessComponent progressComponent, IProcedureComponent resultsComponent)
        {
            InitializeComponent();

            Title = title;
            Caption = title;

            cancelDialog = new TryCancelDialog(title);
            cancelDialog.Caption = title;

            // Rejecting an empty list makes configurationComponents[0] and [Count - 1], used by
            // navigation, always valid.
            if (introductionComponent == null || confirmationComponent == null || progressComponent == null || resultsComponent == null || configurationComponents == null || configurationComponents.Count == 0)
            {
                throw new Exception("NULL IProcedureComponent or empty configuration components list passed to initialization of ProcedureDialog");
            }

            this.introductionComponent = introductionComponent;
            this.confirmationComponent = confirmationComponent;
            this.progressComponent = progressComponent;
            this.resultsComponent = resultsComponent;
            // Copies the caller's list so later changes to it don't change the page order.
            this.configurationComponents = new List<IProcedureComponent>();

            for (int i = 0; i < configurationComponents.Count; i++)
            {
                this.configurationComponents.Add(configurationComponents[i]);
            }

            introductionLabel.Header = introductionComponent.KeyText;
            confirmationLabel.Header = confirmationComponent.KeyText;
            progressLabel.Header = progressComponent.KeyText;
            resultsLabel.Header = resultsComponent.KeyText;
            
            // Each configuration page gets a child tree item whose Tag holds the component; the
            // selection handler and Back/Next use the Tag to map between items and pages.
            for (int i = 0; i < configurationComponents.Count; i++)
            {
                TreeViewItem configurationItem = new TreeViewItem();
                configurationItem.Header = configurationComponents[i].KeyText;
                configurationItem.Tag = configurationComponents[i];
                configurationItem.Style = (Style)FindResource("OfmaTreeViewSubNode");
                configurationLabel.Items.Add(configurationItem);
            }

            // The introduction page is shown first, so the grid always holds exactly one page from
            // here on.
            contentGrid.Children.Add((UserControl)introductionComponent);
            currentComponent = introductionComponent;

            // Registers finishProcess, which the progress component calls to report that the
            // procedure has ended.
            progressComponent.ProcedureCompleteDelegates.Add(new ProcedureCompleteDelegate(this.finishProcess));
        }

        /// <summary>
        /// The pages' wait-screen messages are received while the window is open (Window_Closing
        /// unregisters them), and the buttons are set for the first page.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ShowWizardWaitScreen.Register(this, OnShowWaitScreen);
            CloseWizardWaitScreen.Register(this, OnCloseWaitScreen);
            updateButtons();
        }

        /// <summary>
        /// Finds the target page with getBack before currentComponent changes, then moves the tree
        /// selection to match. Selecting a tree item can raise TreeView_SelectedItemChanged, which
        /// may already swap the page; the replacement at the end then shows the same page.
        /// </summary>
        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            IProcedureComponent back = this.getBack(currentComponent);

            // From the first configuration page, Back goes to the introduction.
            if (this.currentComponent == this.configurationComponents[0])
            {
                configurationLabel.IsSelected = false;
                introductionLabel.IsSelected = true;
            }
            else if (this.currentComponent == this.confirmationComponent)
            {
                // From confirmation, back is the last configuration page, so selecting the last
                // child item marks it.
                confirmationLabel.IsSelected = false;
                if (configurationComponents.Count > 0)
                {
                    Object item = configurationLabel.Items.GetItemAt(configurationComponents.Count - 1);
                    if ((item as TreeViewItem).Tag == currentComponent)
                    {
                        (item as TreeViewItem).IsSelected = false;
                    }
                    else if ((item as TreeViewItem).Tag == back)
                    {
                        (item as TreeViewItem).IsSelected = true;
                    }
                }
                else
                {
                    configurationLabel.IsSelected = true;
                }
            }
            else if (this.currentComponent == this.progressComponent)
            {
                progressLabel.IsSelected = false;
                confirmationLabel.IsSelected = true;
            }
            else if (this.currentComponent == this.resultsComponent)
            {
                resultsLabel.IsSelected = false;
                progressLabel.IsSelected = true;
            }
            else
            {
                // For a middle configuration page, deselects its item and selects the previous
                // one. Example: pages A, B, C with current B, back is A, so B's item is cleared
                // and A's is selected.
                for (int i = 0; i < configurationLabel.Items.Count; i++)
                {
                    Object item = configurationLabel.Items.GetItemAt(i);
                    if ((item as TreeViewItem).Tag == currentComponent)
                    {
                        (item as TreeViewItem).IsSelected = false;
                    }
                    else if ((item as TreeViewItem).Tag == back)
                    {
                        (item as TreeViewItem).IsSelected = true;
                    }
                }
            }

            // RemoveAt(0) relies on the grid holding only the current page.
            contentGrid.Children.RemoveAt(0);
            contentGrid.Children.Add((UserControl)back);
            this.currentComponent = back;

            this.updateButtons();
        }

        /// <summary>
        /// Mirrors backButton_Click: getNext picks the target first, then the tree selection moves.
        /// Example: from the introduction, selecting configurationLabel makes the selection handler
        /// jump to the first configuration child.
        /// </summary>
        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            IProcedureComponent next = this.getNext(currentComponent);
            if (currentComponent == introductionComponent)
            {
                introductionLabel.IsSelected = false;
                configurationLabel.IsSelected = true;
            }
            else if (currentComponent == configurationComponents[configurationComponents.Count - 1])
            {
                configurationLabel.IsSelected = false;
                confirmationLabel.IsSelected = true;
            }
            else if (currentComponent == confirmationComponent)
            {
                confirmationLabel.IsSelected = false;
                progressLabel.IsSelected = true;
            }
            else if (currentComponent == progressComponent)
            {
                progressLabel.IsSelected = false;
                resultsLabel.IsSelected = true;
            }
            else
            {
                for (int i = 0; i < configurationLabel.Items.Count; i++)
                {
                    Object item = configurationLabel.Items.GetItemAt(i);
                    if ((item as TreeViewItem).Tag == currentComponent)
                    {
                        (item as TreeViewItem).IsSelected = false;
                    }
                    else if ((item as TreeViewItem).Tag == next)
                    {
                        (item as TreeViewItem).IsSelected = true;
                    }
                }
            }

            // Clears every child rather than only index 0, and then adds the next page.
            contentGrid.Children.RemoveRange(0, contentGrid.Children.Count);
            contentGrid.Children.Add((UserControl)next);
            this.currentComponent = next;

            this.updateButtons();
        }

        /// <summary>
        /// Finish does three things depending on the page: on confirmation it starts the procedure,
        /// on progress it moves to results, and on results it closes the window.
        /// </summary>
        private void finishButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentComponent == confirmationComponent)
            {
                // If ShowProcessWarning is false, the question is skipped. If it is true, any
                // answer other than Yes returns and stays on confirmation.
                if (ShowProcessWarning && MessageBox.Show(this, "Are you sure you wish to continue?\r\n\r\nPerforming this operation may not be reversable or cancellable, and may take considerable time.", Title, MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.Cancel, (Style)FindResource("QuestionMessageBox")) != MessageBoxResult.Yes)
                {
                    return;
                }
                else
                {
                    if (currentComponent == introductionComponent)
                    {
                        introductionLabel.IsSelected = false;
                        configurationLabel.IsSelected = true;
                    }
                    else if (currentComponent == configurationComponents[configurationComponents.Count - 1])
                    {
                        configurationLabel.IsSelected = false;
                        confirmationLabel.IsSelected = true;
                    }
                    else if (currentComponent == confirmationComponent)
                    {
                        confirmationLabel.IsSelected = false;
                        progressLabel.IsSelected = true;
                    }
                    else if (currentComponent == progressComponent)
                    {
                        progressLabel.IsSelected = false;
                        resultsLabel.IsSelected = true;
                    }

                    // From confirmation, getNext returns progressComponent, so the progress page
                    // is shown and its buttons are set before the procedure starts.
                    currentComponent = getNext(currentComponent);
                    contentGrid.Children.RemoveAt(0);
                    contentGrid.Children.Add((UserControl)currentComponent);
                    updateButtons();

                    // processing is set before startProcedure, so a Cancel or close during the run
                    // goes through cancelProcedure.
                    processing = true;
                    introductionLabel.IsEnabled = false;
                    configurationLabel.IsEnabled = false;
                    confirmationLabel.IsEnabled = false;

                    progressComponent.startProcedure();
                }
            }
            else if (currentComponent == progressComponent)
            {
                // Reached once finishProcess has enabled Finish on the progress page.
                currentComponent = getNext(currentComponent);
                contentGrid.Children.RemoveAt(0);
                contentGrid.Children.Add((UserControl)currentComponent);

                progressLabel.IsSelected = false;
                resultsLabel.IsSelected = true;

                updateButtons();
            }
            else if (currentComponent == resultsComponent)
            {
                // Setting procedureComplete first makes Window_Closing let the close through
                // without a prompt.
                procedureComplete = true;
                this.Close();
            }
        }

        /// <summary>
        /// Sets enabled and default states for the current page; IsDefault makes Enter press that
        /// button. The tree items for steps the user may not jump to are disabled.
        /// </summary>
        private void updateButtons()
        {
            if (currentComponent == confirmationComponent)
            {
                introductionLabel.IsEnabled = true;
                configurationLabel.IsEnabled = true;
                confirmationLabel.IsEnabled = true;
                progressLabel.IsEnabled = false;
                resultsLabel.IsEnabled = false;
                backButton.IsEnabled = true;
                nextButton.IsEnabled = false;
                nextButton.IsDefault = false;
                finishButton.IsEnabled = true;
                finishButton.IsDefault = true;
            }
            else if (currentComponent == introductionComponent)
            {
                introductionLabel.IsEnabled = true;
                configurationLabel.IsEnabled = true;
                confirmationLabel.IsEnabled = true;
                progressLabel.IsEnabled = false;
                resultsLabel.IsEnabled = false;
                backButton.IsEnabled = false;
                nextButton.IsEnabled = true;
                nextButton.IsDefault = true;
                finishButton.IsEnabled = false;
                finishButton.IsDefault = false;
            }
            else if (currentComponent == progressComponent)
            {
                introductionLabel.IsEnabled = false;
                configurationLabel.IsEnabled = false;
                confirmationLabel.IsEnabled = false;
                progressLabel.IsEnabled = true;
                resultsLabel.IsEnabled = true;
                backButton.IsEnabled = false;
                nextButton.IsEnabled = false;
                nextButton.IsDefault = false;
                // On the progress page, Finish stays off until finishProcess sets
                // procedureComplete.
                finishButton.IsEnabled = this.procedureComplete;
                finishButton.IsDefault = this.procedureComplete;
            }
            else if (currentComponent == resultsComponent)
            {
                introductionLabel.IsEnabled = false;
                configurationLabel.IsEnabled = false;
                confirmationLabel.IsEnabled = false;
                progressLabel.IsEnabled = false;
                resultsLabel.IsEnabled = true;
                // On results the procedure is over, so Cancel is disabled and Finish closes the
                // window.
                cancelButton.IsEnabled = false;
                nextButton.IsEnabled = false;
                nextButton.IsDefault = false;
                finishButton.IsEnabled = true;
                finishButton.IsDefault = true;
                finishButton.Content = "Finish";
                progressLabel.IsSelected = false;
                resultsLabel.IsSelected = true;
            }
            else
            {
                introductionLabel.IsEnabled = true;
                configurationLabel.IsEnabled = true;
                confirmationLabel.IsEnabled = true;
                progressLabel.IsEnabled = false;
                resultsLabel.IsEnabled = false;
                backButton.IsEnabled = true;
                nextButton.IsEnabled = true;
                nextButton.IsDefault = true;
                finishButton.IsEnabled = false;
                finishButton.IsDefault = false;
            }
        }

        /// <summary>
        /// Decides from the currentComponent field, not from the current argument. The loop stops
        /// one short of the end, so the last configuration page falls through to confirmation.
        /// Example: with three pages, [1] gives [2], and [2] gives confirmation. Results gives
        /// null.
        /// </summary>
        private IProcedureComponent getNext(IProcedureComponent current)
        {
            if (currentComponent == introductionComponent)
            {
                return configurationComponents[0];
            }
            else if (currentComponent == confirmationComponent)
            {
                return progressComponent;
            }
            else if (currentComponent == progressComponent)
            {
                return resultsComponent;
            }
            else if (currentComponent == resultsComponent)
            {
                return null;
            }
            else
            {
                for (int i = 0; i < configurationComponents.Count-1; i++)
                {
                    if (currentComponent == configurationComponents[i])
                    {
                        return configurationComponents[i + 1];
                    }
                }

                return confirmationComponent;
            }
        }

        /// <summary>
        /// Decides from the currentComponent field. The progress page gives null, so there is no
        /// going back once processing starts. The loop begins at index 1, so the first
        /// configuration page falls through to the introduction. Example: [2] gives [1], and [0]
        /// gives the introduction.
        /// </summary>
        private IProcedureComponent getBack(IProcedureComponent current)
        {
            if (currentComponent == introductionComponent)
            {
                return null;
            }
            else if (currentComponent == confirmationComponent)
            {
                return configurationComponents[configurationComponents.Count - 1];
            }
            else if (currentComponent == progressComponent)
            {
                return null;
            }
            else if (currentComponent == resultsComponent)
            {
                return progressComponent;
            }
            else
            {
                for (int i = 1; i < configurationComponents.Count; i++)
                {
                    if (currentComponent == configurationComponents[i])
                    {
                        return configurationComponents[i - 1];
                    }
                }

                return introductionComponent;
            }
        }

        /// <summary>
        /// While processing, a Yes starts the worker that calls cancelProcedure, and ShowDialog
        /// blocks here until that worker hides cancelDialog. Otherwise the window closes directly
        /// if the procedure is complete, or after a Yes if it is not.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (processing)
            {
                if (MessageBox.Show(this, "Are you sure you want to cancel processing?", Title, MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No, (Style)FindResource("QuestionMessageBox")) == MessageBoxResult.Yes)
                {
                    // Runs on its own thread so the UI thread stays free to show cancelDialog and
                    // to handle the Dispatcher.Invoke calls from waitForCancel.
                    Thread cancelThread = new Thread(waitForCancel);
                    cancelThread.Name = "Wait for cancel thread";
                    cancelThread.Priority = ThreadPriority.BelowNormal;
                    cancelThread.Start();

                    cancelDialog.ShowDialog();
                }
            }
            else
            {
                if (procedureComplete)
                {
                    // closeConfirmed makes Window_Closing skip its own prompt, so the user is not
                    // asked twice.
                    this.closeConfirmed = true;
                    this.Close();
                }
                else if (MessageBox.Show(this, "Are you sure you want to cancel this wizard?", Title, MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No, (Style)FindResource("QuestionMessageBox")) == MessageBoxResult.Yes)
                {                    
                    this.closeConfirmed = true;
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Handles every close, whether from the title bar or from Close() in code. A close with
        /// closeConfirmed set always goes through.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!closeConfirmed)
            {
                if (processing)
                {
                    // A No keeps the window open.
                    if (MessageBox.Show(this, "Are you sure you want to cancel processing?", Title, MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No, (Style)FindResource("QuestionMessageBox")) == MessageBoxResult.No)
                    {
                        e.Cancel = true;
                    }
                    else
                    {
                        // Even after a Yes this close is cancelled. waitForCancel sets
                        // closeConfirmed and calls Close again only if cancelProcedure succeeds.
                        e.Cancel = true;
                        Thread cancelThread = new Thread(waitForCancel);
                        cancelThread.Name = "Wait for cancel thread";
                        cancelThread.Priority = ThreadPriority.BelowNormal;
                        cancelThread.Start();                        

                        cancelDialog.ShowDialog();
                    }
                }
                else
                {                    
                    // Once the procedure is complete, closing needs no confirmation.
                    if (procedureComplete)
                    {
                        e.Cancel = false;
                    }
                    else if (MessageBox.Show(this, "Are you sure you want to cancel this wizard?", Title, MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No, (Style)FindResource("QuestionMessageBox")) == MessageBoxResult.No)
                    {
                        e.Cancel = true;
                    }
                    else
                    {
                        e.Cancel = false;
                    }
                }
            }
            else
            {
                e.Cancel = false;
            }

            // Removes the two registrations made in Window_Loaded.
            ShowWizardWaitScreen.Unregister(this, OnShowWaitScreen);
            CloseWizardWaitScreen.Unregister(this, OnCloseWaitScreen);
        }

        /// <summary>
        /// Runs on the worker thread, so cancelProcedure blocks only that thread. Every UI action
        /// is sent through Dispatcher.Invoke because the WPF objects belong to the UI thread.
        /// </summary>
        private void waitForCancel()
        {
            bool success = this.progressComponent.cancelProcedure();
            // Hiding cancelDialog first lets the ShowDialog call in the Cancel or Closing handler
            // return.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(cancelDialog.Hide));
            if (success)
            {
                // Set before Close so the new Window_Closing call skips the prompts.
                this.closeConfirmed = true;
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(this.Close));
            }
            else
            {
                // On failure the window stays open and processing stays true, so Cancel can be
                // tried again.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(waitForCancelFail));
            }
        }

        /// <summary>
        /// Invoked on the UI thread by waitForCancel when cancelProcedure returns false.
        /// </summary>
        private void waitForCancelFail()
        {
            MessageBox.Show(this, "Error cancelling procedure...\r\n\r\nEither the operation cannot be cancelled or the process cannot be terminated at this time; check the user documentation for more information.", Title, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK, (Style)FindResource("ExclamationMessageBox"));
        }

        /// <summary>
        /// Called through ProcedureCompleteDelegates. It sets control properties directly, so it
        /// has to run on the dispatcher thread.
        /// </summary>
        private void finishProcess()
        {
            cancelButton.IsEnabled = false;
            finishButton.IsEnabled = true;
            procedureComplete = true;
            // With processing cleared and procedureComplete set, Cancel and close now end the
            // window without prompts.
            processing = false;
            // Selecting the results item raises the selection handler. That handler switches to
            // the results page only because procedureComplete is already true and the progress
            // page is current.
            progressLabel.IsSelected = false;
            resultsLabel.IsSelected = true;
        }

        public IProcedureComponent IntroductionComponent
        {
            get
            {
                return this.introductionComponent;
            }
        }

        /// <summary>
        /// Returns a new list on each call, so changes made by callers don't alter the wizard's
        /// pages.
        /// </summary>
        public List<IProcedureComponent> ConfigurationComponents
        {
            get
            {
                List<IProcedureComponent> configs = new List<IProcedureComponent>();

                for (int i = 0; i < configurationComponents.Count; i++)
                {
                    configs.Add(configurationComponents[i]);
                }

                return configs;
            }
        }

        public IProcedureComponent ConfirmationComponent
        {
            get
            {
                return this.confirmationComponent;
            }
        }

        public IProcedureProcessComponent ProgressComponent
        {
            get
            {
                return this.progressComponent;
            }
        }

        public IProcedureComponent ResultsComponent
        {
            get
            {
                return this.resultsComponent;
            }
        }

        public String HeaderTitle
        {
            get
            {
                return this.headingLabel.Content.ToString();
            }
            set
            {
                this.headingLabel.Content = value;
            }
        }

        public String HeaderDescription
        {
            get
            {
                return this.summaryLabel.Content.ToString();
            }
            set
            {
                this.summaryLabel.Content = value;
            }
        }

        /// <summary>
        /// Lets the user jump between pages from the tree; it also runs when code sets IsSelected.
        /// Before processing, the introduction, configuration and confirmation pages can be
        /// reached; afterwards only a move between progress and results is allowed.
        /// </summary>
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {            
			TreeViewItem item = e.NewValue as TreeViewItem;

			if (item == this.introductionLabel)
			{
				// Ignored while the progress or results page is shown, so the user can't step back
				// before the procedure.
				if (this.currentComponent != this.introductionComponent && this.currentComponent != this.progressComponent && this.currentComponent != this.resultsComponent)
				{
					this.currentComponent = this.introductionComponent;
                    contentGrid.Children.RemoveRange(0, contentGrid.Children.Count);
                    contentGrid.Children.Add((UserControl)currentComponent);
                    updateButtons();
					return;
				}
			}
			else if (item == this.configurationLabel)
			{
                if (currentComponent != (IProcedureComponent)item.Tag && this.currentComponent != this.progressComponent && this.currentComponent != this.resultsComponent)
				{
					// Selecting the parent configurationLabel, which has no Tag, selects its first
					// child instead, then shows that child's page.
					if (item.Tag == null)
					{
						(this.configurationLabel.Items.GetItemAt(0) as TreeViewItem).IsSelected = true;
						this.currentComponent = (IProcedureComponent)(this.configurationLabel.Items.GetItemAt(0) as TreeViewItem).Tag;
					}
					else
					{
                        currentComponent = (IProcedureComponent)item.Tag;				
					}

					this.configurationLabel.IsExpanded = true;
					contentGrid.Children.RemoveRange(0, contentGrid.Children.Count);
					contentGrid.Children.Add((UserControl)currentComponent);
					this.updateButtons();
					return;
				}
			}
			else if (item == this.confirmationLabel)
			{
				if ((object)this.currentComponent != (object)this.confirmationLabel && this.currentComponent != this.progressComponent && this.currentComponent != this.resultsComponent)
				{
					this.currentComponent = this.confirmationComponent;
                    contentGrid.Children.RemoveRange(0, contentGrid.Children.Count);
                    contentGrid.Children.Add((UserControl)currentComponent);
					this.updateButtons();
					return;
				}
			}
			else if (item == this.progressLabel)
			{
				// The progress page can be reached from the tree only when coming back from
				// results.
				if (this.currentComponent == this.resultsComponent)
				{
					this.currentComponent = this.progressComponent;
					contentGrid.Children.RemoveRange(0, contentGrid.Children.Count);
					contentGrid.Children.Add((UserControl)currentComponent);
					this.updateButtons();
					return;
				}
			}
			else if (item == this.resultsLabel)
			{
                // Results can be opened only after completion and only from the progress page.
                if (this.procedureComplete && this.currentComponent == this.progressComponent)
				{
					this.currentComponent = this.resultsComponent;
					contentGrid.Children.RemoveRange(0, contentGrid.Children.Count);
					contentGrid.Children.Add((UserControl)currentComponent);
					this.updateButtons();
					return;
				}
			}
			else if (item != null && item.Tag != null)
			{
				this.currentComponent = (IProcedureComponent)item.Tag;

				this.configurationLabel.IsExpanded = true;
				contentGrid.Children.RemoveRange(0, contentGrid.Children.Count);
				contentGrid.Children.Add((UserControl)currentComponent);
                this.updateButtons();
			}
        }

        /// <summary>
        /// Counts wait-screen Shows that have no matching Close yet.
        /// </summary>
        private int asynchProcesses = 0;
        private void OnShowWaitScreen(string msg)
        {
            this.ProgressVisible = true;
            this.asynchProcesses++;
        }
        /// <summary>
        /// Example: two Shows then one Close leave 1 and the area stays visible. A second Close
        /// gives 0 and hides it. An extra Close would give -1, which is reset to 0.
        /// </summary>
        private void OnCloseWaitScreen(string msg)
        {
            this.asynchProcesses--;
            if (this.asynchProcesses <= 0)
            {
                this.asynchProcesses = 0;
                this.ProgressVisible = false;
            }
        }

        /// <summary>
        /// Only cancelDialog is released. The disposed flag makes later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (cancelDialog != null)
                    {
                        cancelDialog.Close();
                        cancelDialog = null;
                    }
                }

                disposed = true;
            }
        }
    }
}

/*
 * Refreshes the LyncProv view model when the control loads and again each time a
 * LyncPrepareCheckProvisioningClicked ribbon message arrives. The handler is registered on Loaded
 * and unregistered on Unloaded.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Windows;
using System.Windows.Controls;
using static LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.AppMessages;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
  /// <summary>
  /// Interaktionslogik für UCLyncProv.xaml
  /// </summary>
  public partial class LyncProv : UserControl
  {
    public LyncProv()
    {
      InitializeComponent();
    }
    #region Event Handlers

    //MSDN ReportSuppress(ucbf->UCBF)
    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
      RibbonButtonClicked.Unregister(this, new Action<string>(RefreshState));
    }

    //MSDN ReportSuppress(ucbf->UCBF)
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      // Registering here and unregistering in Unloaded pairs the subscription with the time the
      // control is loaded.
      RibbonButtonClicked.Register(this, MessageType.LyncPrepareCheckProvisioningClicked, new Action<string>(RefreshState));
      (DataContext as ViewModel.LyncProv).Refresh(true);
    }
    #endregion Event Handlers
    private void RefreshState(string s)
    {
      (DataContext as ViewModel.LyncProv).Refresh(true);
    }
  }
}

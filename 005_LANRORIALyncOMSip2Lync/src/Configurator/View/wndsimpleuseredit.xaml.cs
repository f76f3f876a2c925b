/*
 * Window for editing one user. The User passed to the constructor becomes the view model's
 * EditableUser and is handed to three embedded edit controls. OK has each control write its fields
 * back before the view model's OK runs and the window closes. Cancel closes without calling
 * FillModel or OK.
 */
using System.Windows;
using System.Windows.Controls;
using Fluent;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources;
using LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
    {
    /// <summary>
    /// Interaktionslogik für wndSimpleUserEdit.xaml
    /// </summary>
    public partial class SimpleUserEdit : RibbonWindow
        {
        /// <summary>
        /// OMS Sip2Lync Configurator: Constructor
        /// </summary>
        public SimpleUserEdit()
            {
            InitializeComponent();
            }

        /// <summary>
        /// OMS Sip2Lync Configurator: Constructor
        /// </summary>
        /// <param name="usr">The user who should be edited</param>
        public SimpleUserEdit(User usr)
            {
            InitializeComponent();
            // The user is passed on only when a DataContext is present right after
            // InitializeComponent; without one, the three controls get no EditableUser.
            if (DataContext != null)
                {
                (DataContext as ViewModel.SimpleUserEdit).EditableUser = usr;
                ucAddEditUser02.EditableUser = (DataContext as ViewModel.SimpleUserEdit).EditableUser;
                ucAddEditUser03.EditableUser = (DataContext as ViewModel.SimpleUserEdit).EditableUser;
                ucAddEditUser04.EditableUser = (DataContext as ViewModel.SimpleUserEdit).EditableUser;
                (DataContext as ViewModel.SimpleUserEdit).SelectedTabIndex = 0;
                }
            }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
            {
            this.Close();
            }

        private void btnOK_Click(object sender, RoutedEventArgs e)
            {
            // FillModel runs on all three controls before OK, so the view model has every
            // control's edits when it handles OK.
            ucAddEditUser02.FillModel();
            ucAddEditUser03.FillModel();
            ucAddEditUser04.FillModel();
            (DataContext as ViewModel.SimpleUserEdit).OK(null);
            this.Close();
            }
        }
    }

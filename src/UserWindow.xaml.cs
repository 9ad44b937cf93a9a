/*
 * Window that shows a client's phone, full name, point balance, note and image and lets the
 * operator pick an action. Withdraw sets Checkout to true and Earn sets it to false; any other
 * close leaves it null, so callers read Checkout once the window closes. HandleInput runs a
 * caller's work with the window minimized and refreshes the shown data afterwards.
 */
using Newtonsoft.Json;
using Resto.Front.Api.UI;
using System;
using System.Windows;

namespace Resto.Front.Api.M2Plugin
{
    /// <summary>
    /// Interaction logic for UserWindow.xaml
    /// </summary>
    public partial class UserWindow : Window
    {
        Guid orderId;
        IViewManager vm;
        public ClientResponse data { get; }

        public bool? Checkout { get; set; }

        /// <summary>
        /// With cancel false the Earn button is hidden and Withdraw reads OK, leaving a single
        /// choice. client_response and its data must be non-null, since Init reads them at once.
        /// </summary>
        public UserWindow(ClientResponse client_response, bool cancel = true)
        {
            InitializeComponent();
            data = client_response;

            earnButton.Visibility = Visibility.Visible;
            if (!cancel)
            {
                earnButton.Visibility = Visibility.Hidden;
                withdrawButton.Content = "OK";
            }
            Init();
        }

        public void Init()
        {
            PluginContext.Log.Info("UserData: " + JsonConvert.SerializeObject(data));
            UpdateDataContext();
        }

        void UpdateDataContext()
        {
            // Rebuilt from the current data on each call, so changes an action makes to that data
            // show after HandleInput.
            var data =
                    new
                    {
                        Text = this.data.data.Phone,
                        Info = this.data.data.FullName,
                        Sum = this.data.data.PointAvailable,
                        Note = this.data.data.Note,
                        Image = this.data.data.Image
                    };
            PluginContext.Log.Info(JsonConvert.SerializeObject(data));
            DataContext = data;
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void HandleInput(System.Action action)
        {
            // Restores the window and refreshes the shown data even when action throws; the
            // exception is logged, not passed on.
            WindowState = WindowState.Minimized;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
            finally
            {
                WindowState = WindowState.Normal;
                this.UpdateDataContext();
            }
        }
        
        private void Withdraw_Button_Click(object sender, RoutedEventArgs e)
        {
            this.Checkout = true;
            this.Close();
        }

        private void Earn_Button_Click(object sender, RoutedEventArgs e)
        {
            this.Checkout = false;
            this.Close();
        }
    }
}

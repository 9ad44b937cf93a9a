using System.Windows;

namespace Resto.Front.Api.M2Plugin
{
    /// <summary>
    /// Interaction logic for CardButton.xaml: the guest display of the checked-in M2 client
    /// </summary>
    public partial class CardButton : Window
    {
        public CardButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// When active is false both fields bind to empty strings, so name and phone are ignored.
        /// </summary>
        public void SetState(string name, string phone, bool active)
        {
            DataContext = new
            {
                Name = active ? name : "",
                Phone = active ? phone : ""
            };
        }
    }
}

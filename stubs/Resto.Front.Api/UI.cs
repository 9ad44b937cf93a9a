// Stands in for the iikoFront SDK (Resto.Front.Api): the cashier's screen, dialogs and receipt printer.
namespace Resto.Front.Api.UI
{
    /// <summary>
    /// The SDK's view manager offers many more dialogs and popups than these two.
    /// </summary>
    public interface IViewManager
    {
        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
        void ShowErrorPopup(string message);
    }

    public interface IReceiptPrinter
    {
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnablePhone { get; set; }
        public string TabTitlePhone { get; set; }
        public bool EnableCardSlider { get; set; }
        public bool EnableBarcode { get; set; }
        public string TabTitleBarcode { get; set; }
    }

    public interface IInputDialogResult
    {
    }

    public class PhoneInputDialogResult : IInputDialogResult
    {
        public string PhoneNumber { get; set; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public string Track2 { get; set; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public string Barcode { get; set; }
    }
}

// Stands in for the SweetAlertSharp package (not served): only the enum members that
// AllaFen's SetupAlert and MainWindow use.
namespace SweetAlertSharp.Enums
{
    public enum SweetAlertImage { Warning, Error }

    // OK is the single-button alert (SetupAlert's else branch), used for errors.
    public enum SweetAlertButton { OK, OKCancel }

    public enum SweetAlertResult { OK, Cancel }
}

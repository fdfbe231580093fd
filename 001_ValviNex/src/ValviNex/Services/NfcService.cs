/*
 * Reads card identifiers and ATRs from an NFC reader and keeps the latest values in CardUid and
 * CardAtr. Initialize must run first; until then every read returns an empty string. Each read
 * connects, reads, then disconnects in a finally block. Insert events refresh CardUid and eject
 * events clear it.
 */
using Microsoft.Extensions.Logging;

namespace ValviNex.Services;

public class NfcService
{
    private readonly AppStaticsService _appStaticsService;
    private readonly ILogger<NfcService> _logger;
    private NFCReader _nfc;
    private readonly ValviNex.Helpers.nfc_reader.NFCKeyboard _nfcKeyboard = new ValviNex.Helpers.nfc_reader.NFCKeyboard();

    public string CardUid { get; private set; } = string.Empty;
    public string CardAtr { get; private set; } = string.Empty;
    /// <summary>
    /// True only once Initialize has created the reader.
    /// </summary>
    public bool Initialized => _nfc is not null;

    public NfcService(AppStaticsService appStaticsService, ILogger<NfcService> logger)
    {
        _appStaticsService = appStaticsService;
        _logger = logger;
    }

    public void Initialize()
    {
        _nfc = new NFCReader();
        _nfc.CardInserted += CardInserted;
        _nfc.CardEjected += CardEjected;
    }

    private void CardEjected() => CardUid = string.Empty;

    private void CardInserted()
    {
        // A failed Connect leaves the previous CardUid in place.
        if (_nfc is null || !_nfc.Connect()) return;
        try { CardUid = _nfc.GetCardUID(0); }
        finally { _nfc.Disconnect(); }
    }

    public string GetCardUID(int length = 0)
    {
        try
        {
            // If Connect returns false, the method returns an empty string without the keyboard
            // fallback; only an exception reaches the catch.
            if (_nfc is not null && _nfc.Connect())
            {
                try { CardUid = _nfc.GetCardUID(length); }
                finally { _nfc.Disconnect(); }
                return CardUid;
            }
        }
        catch
        {
            try
            {
                var keyboardNFCCard = ValviNex.Helpers.nfc_reader.NFCKeyboard.ListenForKeyPress(10);
                // Removes every non-alphanumeric character, so "04:A1-B2" becomes "04A1B2";
                // keyboard input does not update CardUid.
                return System.Text.RegularExpressions.Regex.Replace(keyboardNFCCard, @"[^a-zA-Z0-9]", "");
            }
            catch { }
        }

        return string.Empty;
    }

    public string GetCardATR()
    {
        try
        {
            if (_nfc is not null && _nfc.Connect())
            {
                try { CardAtr = _nfc.GetCardATR(); }
                finally { _nfc.Disconnect(); }
                return CardAtr;
            }
        }
        catch { }

        return string.Empty;
    }
}

/*
 * Parses a hex swipe string from an encrypting card reader and stores it on the integrator's
 * transaction fields. parseEncryptedSwipe drives the work. setSwipe keeps the string and splits it
 * into Track objects with offsets, validate checks its length, LRC and checksum, and encodedSwipe
 * swaps the clear masked track text for its hex form. The result is base64-encoded into
 * TransFields.AccountData. The instance fields swipe, track and ei are set by parseEncryptedSwipe
 * and setSwipe before the other members read them, and validationError and the offsets are static,
 * so every instance shares them.
 */
using System;
using System.Windows.Forms;

using Messaging;
using Messaging.Messages;
using CipDevice.Interface;

namespace HardwareLibrary
{
    public class IDTechEncryptionFormat
    {
        private delegate void ControlTextDelegate(Control control, string text);
        private string swipe = "";
        private Track[] track = null;
        public bool validated = false;
        private IEasyIntegrator ei;

        /// <summary>
        /// Returns the masked account text between the first character and the first '='. For
        /// example, ";123456******7890=2512" gives "123456******7890". Any failure returns "".
        /// </summary>
        private string getMaskFromTrack2(Track track2)
        {
            try
            {
                int n = track2.maskData.IndexOf("=");
                return track2.maskData.Substring(1, n-1);
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Takes the four characters after '=' and reorders them through SwitchExpDate. Any failure
        /// returns "".
        /// </summary>
        private string getExpDateFromTrack2(Track track2)
        {
            try
            {
                int n = track2.maskData.IndexOf("=");
                string expDate = track2.maskData.Substring(n+1, 4);
                return expDate.SwitchExpDate();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns false without parsing when TransFields.isSwipe is already set. Gift transactions
        /// that are sent as they are return true and leave AccountData untouched. Validation
        /// failures and other errors alert, log and return false, while EncryptionException is
        /// passed to the caller. On every exit, error receives the shared validationError.
        /// </summary>
        public bool parseEncryptedSwipe(IEasyIntegrator ei, ref bool sendGiftAsIs, string s, ref string error)
        {
            this.ei = ei;
            sendGiftAsIs                 = false;
            Exception exBlankSwipe       = new Exception("Invalid Encrypted Swipe - Blank Swipe");
            ei.TransFields.wasSwipeEncrypted = true;
            ei.TransFields.devices = "E";
            string parsedSwipe = "";
            try
            {
                if (ei.TransFields.isSwipe)
                    return false;

                if (String.IsNullOrWhiteSpace(s)) throw exBlankSwipe;

                setSwipe(ref sendGiftAsIs, s);
                if (sendGiftAsIs)
                    return true;

                // Throwing here sends control to the general catch below, so the alert and the log
                // also cover validation failures.
                if (!validate(ref sendGiftAsIs))
                {
                    throw new Exception(validationError);
                }

                if (sendGiftAsIs)
                    return true;

                ei.TransFields.isSwipe              = false;

                if (!HasNoMask)
                {
                    string nonEncryptedData = "";
                    // The cardholder name sits between the first two '^' characters. A
                    // "LAST/FIRST" form is turned round, so "DOE/JANE" becomes "JANE DOE", and the
                    // name is only turned round when the '/' is not the first character.
                    if (track[0].IsClearMaskSent)
                    {
                        int n = s.IndexOf(Swipe.T1_START);
                        nonEncryptedData += s.Substring(0, n);
                        s = s.Substring(n);
                        string nm = s.Substring(s.IndexOf('^') + 1);
                        nm = nm.Substring(0, nm.IndexOf('^'));
                        nm = nm.TrimEnd(' ').TrimStart(' ');
                        int x = nm.IndexOf('/');
                        if (x > 0)
                        {
                            nm = nm.Substring(x + 1) + " " + nm.Substring(0, x);
                        }
                        MessageBus.Send(new UpdateBillingName { BillingName = nm});
                        ei.TransFields.BillingName = ei.ResultsFields.BillingName = nm;
                    }
                    if (track[1].IsClearMaskSent)
                    {
                        int n  = s.IndexOf(Swipe.T2_START);
                        int m  = track[1].maskData.IndexOf("=");

                        ei.ResultsFields.safeMaskedAccount = getMaskFromTrack2(track[1]);
                        ei.ResultsFields.AccountExpiryDate = getExpDateFromTrack2(track[1]);
                        ei.ResultsFields.AccountCardType   = ei.ResultsFields.safeMaskedAccount.GetNonXmlCardType();
                        MessageBus.Send(new UpdateCardType { CardType = ei.ResultsFields.AccountCardType});
                    }
                    // This is sent even when track 2 carried no clear mask, with whatever
                    // AccountExpiryDate already holds.
                    MessageBus.Send(new UpdateExpDate { ExpDate = ei.ResultsFields.AccountExpiryDate});
                    // remove these two strings from s and continue parsing
                    parsedSwipe = encodedSwipe();
                }
                else
                {
                    // For keyed clear data, the raw string is used as it is. The AccountData set
                    // here is replaced by the encoded form below.
                    parsedSwipe = s;
                    ei.TransFields.AccountData = s; // keyedIn is bogus date, real date is carried in swipe
                }


                // base64 encoding for V1
                string enc = "";
                // This compares the raw byte at position 6, while validate uses CodeType, which
                // has the high bit forced. For this card type, AccountData gets the concatenated
                // mask text of tracks 1 and 2 rather than base64.
                if (CardEncodeType == (byte)ContactlessStatus.CONTACTLESS_ENCODED_CARD_TRACK1_ENCRYPTED_TRACK2_UNENCRYPTED)
                {
                    enc = track[0].maskData + track[1].maskData;
                    MessageBus.Send(new SwipeReceived { Swipe = enc});
                }
                else
                {
                    byte[] b = parsedSwipe.HexToBytes();
                    enc = Convert.ToBase64String(b);
                }
                ei.TransFields.AccountData          = enc;

                 return true;
            }
            catch (EncryptionException ce)
            {
                validationError = ce.Message;
                throw ce; // pass this exception info up the stack
            }
            catch (Exception ex)
            {
                MessageBus.Send(new ShowAlertMessage { Message = "Invalid Swipe." });
                MessageBus.Send(new LogMessage { Text = String.Format("Exception in IDTechEncryptionFormat.parseEncryptedSwipe - {0}", ex.Message) });
                MessageBus.Send(new SwipeReceived { Swipe = String.Empty });
                ei.ResultsFields.safeMaskedAccount = "";
                validationError = ex.Message;
                return false;
            }
            finally
            {
                // After any attempt except a gift sent as it is, isSwipe is set, so a second call
                // returns false at once.
                if (!sendGiftAsIs) ei.TransFields.isSwipe = true;
                error = validationError;
            }
        }

        /// <summary>
        /// These are static, so all instances share them. setSwipe resets trackOffset to 20 on each
        /// call, the same 20-character header that validate keeps unchanged.
        /// </summary>
        private static int trackOffset         = 20;
        private static int encryptedDataOffset = 20;

        public static string validationError = "";

        /// <summary>
        /// Logs a partly masked copy of the swipe. The header is split into fields by underscores,
        /// and everything after the earliest track start is masked with Mask9Z, where that start is
        /// clamped to between 13 and 22. For example, with track 2 at 40 and no track 1, n becomes
        /// 22: characters 0 to 22 are logged with separators, and the tail from 23 is masked.
        /// </summary>
        private void logEncrypted(string swipe)
        {
            if (swipe.StartsWith("02") && swipe.Length > 20)
            {
                int n1 = swipe.IndexOf(Swipe.T1_START);
                int n2 = swipe.IndexOf(Swipe.T2_START);
                if (n1 < 0) n1 = 0;
                if (n2 < 0)
                    ei.Log.log("Invalid swipe. No Track 2 found: " + swipe.Mask9Z());
                else
                {
                    int n;
                    if (n1 == 0) n = n2;
                    else n = n1 < n2 ? n1 : n2;
                    if (n > 22) n = 22;
                    if (n < 13) n = 13;// don't even log device serial #
                    string logS = swipe.Substring(0, 2)
                                + "_" + swipe.Substring(2, 4) + "_" + swipe.Substring(6, 2) + "_" + swipe.Substring(8, 2) + "_" + swipe.Substring(10, 2) + "_" + swipe.Substring(12, 2) + "_" + swipe.Substring(14, 2) + "_"
                                + swipe.Substring(16, n - 16 + 1);
                    if (n < swipe.Length)
                    {
                        string tail = swipe.Substring(n + 1);
                        logS += tail.Mask9Z();
                    }
                    ei.Log.log(logS);
                }
            }
            else
                ei.Log.log("Invalid swipe: " + swipe.MaskName());
        }

        /// <summary>
        /// Gift transactions skip these checks unless the card type is encrypted track 1 with clear
        /// track 2. DataLength must equal the string length minus the 6 header and 6 trailer
        /// characters, so a 212-character swipe needs a length field of 200. The LRC is checked
        /// before the checksum, so an LRC error is reported first.
        /// </summary>
        public bool validate(ref bool sendGiftAsIs)
        {
            try
            {
                sendGiftAsIs = false;
                if (Trans.isGift(ei.TransFields.TransType) && CodeType != (byte)ContactlessStatus.CONTACTLESS_ENCODED_CARD_TRACK1_ENCRYPTED_TRACK2_UNENCRYPTED)
                {
                    sendGiftAsIs = true;
                    return true;
                }

                // validate total data length
                int dataLength         = DataLength;
                int realDataLength     = swipe.Length;
                if (dataLength != realDataLength - 6 - 6)
                {
                    validationError = "Invalid Swipe Length. ";
                    return false;
                }
                // validate checksum and lrc
                ei.TransFields.hasNoMask = HasNoMask;
                logEncrypted(swipe);

                string ss0, ss1;
                if (HasNoMask)
                {
                    ss0 = swipe;
                }
                else
                {
                    int lenmask             = 0;
                    string masks            = "";
                    foreach(Track t in track)
                    {
                        lenmask            += t.TrackLength;
                        masks              += t.maskData;
                    }
                    string h                = IDTechHelper.asciiToHex(masks);
                    ss0                     = swipe.Substring(0, 20);
                    ss0                    += h;
                    ss0                    += swipe.Substring(20 + lenmask);
                }
                string ss                   = ss0.Substring(6, ss0.Length - 6 - 6);
                string swipeBody            = swipe.Substring(6, swipe.Length - 6 - 6);
                // Both the checksum and the LRC are computed over the body between the header and
                // the trailer of the swipe as received.
                byte cs                     = IDTechHelper.calculateCheckSum(swipeBody);
                byte lrc                    = IDTechHelper.calculateLRC(System.Text.Encoding.ASCII.GetBytes(swipeBody));
                if (lrc != Lrc)
                {
                    validationError         = "Invalid LRC. ";
                    return false;
                }
                if (cs != CheckSum)
                {
                    validationError         = "Invalid CheckSum. ";
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                validationError             = "Swipe Error: " + e.Message + ". ";
                return false;
            }
        }

        /// <summary>
        /// Finds the concatenated clear masks of tracks 1 and 2 in the swipe and replaces them with
        /// their hex form, leaving the prefix and the rest in place. If characters 6 and 7 of the
        /// prefix read "C0", they are rewritten to "85" and hasNoMask is set. Any failure, such as
        /// the masks not being found, returns "".
        /// </summary>
        public string encodedSwipe()
        {
            try
            {
                string f                    = track[0].maskData + track[1].maskData;
                int n                       = swipe.IndexOf(f);
                string swipe1               = swipe.Substring(0, n);

                if (swipe1.Length > 6 && (swipe1.ToUpper().Substring(6,2)).Equals("C0"))
                {
                    swipe1                        = swipe1.Substring(0, 6) + "85" + swipe1.Substring(8);
                    ei.TransFields.hasNoMask = true;
                }

                // 05/28/2014 - padding not used, therefore much simpler parsing!
                byte pad = 0;
                string s1                   = swipe.Substring(n + f.Length + pad);
                string newSwipe             = swipe1 + IDTechHelper.asciiToHex(f) + s1;
                return newSwipe;
            }
            catch (Exception )
            {
                return "";
            }
        }

        /// <summary>
        /// Applies the same name rule as parseEncryptedSwipe. The name goes to the label when one
        /// is given, or otherwise to ResultsFields.BillingName. Errors are ignored.
        /// </summary>
        private void setName(Control lblName, string track1)
        {
            try
            {
                int n = track1.IndexOf('^');
                if (n > 0)
                {
                    string nm = track1.Substring(n+1);
                    n = nm.IndexOf('^');
                    if (n > 0) {
                        nm = nm.Substring(0, n);
                        nm = nm.TrimEnd(' ').TrimStart(' ');
                        int x = nm.IndexOf('/');
                        if (x > 0)
                        {
                            nm = nm.Substring(x+1) + " " + nm.Substring(0, x);
                        }
                        if(lblName != null) setText(lblName, nm); else ei.ResultsFields.BillingName = nm;
                    }
                }
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// When called from a non-UI thread, it posts itself to the control's thread with
        /// BeginInvoke, which returns before the text has changed.
        /// </summary>
        private void setText(Control control, string text)
        {
            if (control == null) return;
            if (control.InvokeRequired)
            {
                ControlTextDelegate d = setText;
                control.BeginInvoke(d, new object[] { control, text});
            }
            else
            {
                control.Text = text;
            }
        }

        /// <summary>
        /// The LRC is the hex byte at 6 characters from the end, and the checksum is at 4 from the
        /// end.
        /// </summary>
        private byte Lrc { get {
            string s    = swipe.Substring(swipe.Length - 6, 2);
            int n       = IDTechHelper.getFromHex(s);
            return (byte)n; } }

        private byte CheckSum { get {
            string s    = swipe.Substring(swipe.Length - 4, 2);
            int n       = IDTechHelper.getFromHex(s);
            return (byte)n; } }

        /// <summary>
        /// The two length bytes are stored low byte first. For example, "02C800…" gives "00" + "C8"
        /// = 0x00C8 = 200.
        /// </summary>
        private int DataLength {get {
            string s    = swipe.Substring(4, 2) + swipe.Substring(2, 2);
            return IDTechHelper.getFromHex(s); } }
        private byte CardEncodeType { get {
            return IDTechHelper.getByte(swipe, 6); } }
        private byte additionalData { get {
            return IDTechHelper.getByte(swipe, 14); } }
        /// <summary>
        /// Forces bit 7 on the byte at position 6, so the ContactlessStatus comparisons match
        /// whether or not the reader set that bit. For example, 0x05 and 0x85 both give 0x85. A
        /// parse failure gives -1, which matches none of them.
        /// </summary>
        private int CodeType { get {
            try
            {
                byte v = IDTechHelper.getByte(swipe, 6);
                v |= 0x80;
                return v;
            }
            catch
            {
                return -1;
            }
        } }
        private bool isKeyedIn { get {
            return CodeType == (byte)ContactlessStatus.CONTACTLESS_KEYED_CLEARDATA || 
                   CodeType == (byte)ContactlessStatus.CONTACTLESS_KEYED_ENCRYPTEDDATA; } }
        private bool HasNoMask { get {
            return CodeType == (byte)ContactlessStatus.CONTACTLESS_KEYED_CLEARDATA; } }
        private bool isSessionIDPresent() { byte b = IDTechHelper.getByte(swipe, 18); return IDTechHelper.isOn(b, 6); }
        private bool isKsnPresent() { byte b = IDTechHelper.getByte(swipe, 18); return IDTechHelper.isOn(b, 7); }

        /// <summary>
        /// The swipe is stored first, because every header property reads this.swipe. When masks
        /// are present, clear-mask tracks get consecutive offsets starting at 20, and encrypted
        /// data follows all of them. For example, clear masks of 60 and 40 characters give offsets
        /// 20 and 80, and the encrypted data then starts at 120. A missing track 1 counts as an
        /// error only when the entry was not keyed in.
        /// </summary>
        private void setSwipe(ref bool sendAsIs, string swipe)
        {
            try
            {
                this.swipe                        = swipe;

                int dataLength                    = DataLength;

                ei.TransFields.isEncryptedKeyedIn      =   isKeyedIn;
                if (isKeyedIn)                 ei.ResultsFields.AccountEntryMethod = "Keyed";
                else                           ei.ResultsFields.AccountEntryMethod = "Swiped";

                if (!HasNoMask)
                {

                    track                         = new Track[3];
                    trackOffset                   = 20;
                    for (byte i = 0; i < 3; i++)
                    {
                        track[i]                  = new Track(swipe, i, HasNoMask);
                        if (track[i].IsClearMaskSent)
                        {
                            track[i].TrackOffset  = trackOffset;
                            trackOffset          += track[i].TrackLength;
                        }
                    }
                    bool noT1 = !ei.TransFields.isEncryptedKeyedIn && track[0].TrackLength == 0; // tracks are missing
                    if (noT1 && track[1].TrackLength == 0) { validationError = "No Track 1 or Track 2 Found"; throw new EncryptionException(validationError); }
                    if (noT1) { validationError = "No Track 1 Found";       throw new EncryptionException(validationError); }
                    if (track[1].TrackLength == 0) { validationError = "No Track 2 Found";       throw new EncryptionException(validationError); }

                    encryptedDataOffset   = trackOffset;
                    for (byte i = 0; i < 3; i++)
                    {
                        if (track[i].IsEncryptedDataPresent)
                        {
                            track[i].EncryptedDataOffset   = encryptedDataOffset;
                            encryptedDataOffset           += track[i].EncryptedDataLength;
                        }
                    }
                }
            }
            catch (EncryptionException e)
            {
                // For a gift transaction a missing track turns into send-as-is. Otherwise the
                // EncryptionException goes back to parseEncryptedSwipe.
                MessageBus.Send(new LogMessage { Text = String.Format("EncryptionException in IDTechEncryptionFormat.setSwipe : {0}", e.Message) });  
                if (Trans.isGift(ei.TransFields.TransType)) sendAsIs = true;
                else
                {
                    throw e;
                }                
            }
            catch (Exception ex) 
            {
                // For a non-gift transaction, any other failure logs a masked copy of the swipe
                // and is replaced by a generic corruption exception.
                MessageBus.Send(new LogMessage { Text = String.Format("Exception in IDTechEncryptionFormat.setSwipe : {0}", ex.Message) });
                if (Trans.isGift(ei.TransFields.TransType)) sendAsIs = true;
                else
                {
                    try 
                        { logEncrypted(swipe); }
                    catch { }
                    ei.Log.log(swipe == null ? swipe : swipe.Mask9Z());
                    throw new Exception("Invalid Encrypted Swipe, severe data corruption suspected. Please try again");
                }
            }
        }
    }
}

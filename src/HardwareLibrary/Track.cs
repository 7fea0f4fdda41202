
/*
 * Pulls one track's status bits, lengths and substrings out of a swipe string, using
 * IDTechHelper.getByte at fixed positions. Position 8 holds the status byte and 16 the clear-mask
 * byte. Position 18 holds the byte shared by the encrypted and hash flags. The track length sits
 * at 10, 12 or 14. The constructor caches these bytes, except for key-in entries, where every
 * member yields 0, false or an empty string. Callers set TrackOffset and EncryptedDataOffset
 * before reading maskData or EncryptedData, because both offsets default to 0.
 */
namespace HardwareLibrary
{
    /// <summary>
    /// Used to contain one track of an encrypted swipe
    /// </summary>
    public class Track  
    {
        private readonly string _swipe;
        private readonly byte _trackNumber;
        private readonly byte _trackStatus;
        private readonly byte _clearMaskSent;
        private readonly byte _encryptedHash;
        private readonly int _trackLength;
        private readonly int _encryptedDataLength;
        private readonly bool _isKeyIn;

        /// <summary>
        /// Start of this track's clear data within _swipe; it is only used by maskData.
        /// </summary>
        public int TrackOffset = 0;
        public int EncryptedDataOffset = 0;

        public Track(string swipe, byte trackNumber, bool isKeyIn )
        {
            _swipe = swipe;
            _trackNumber = trackNumber;
            _isKeyIn = isKeyIn;

            // Key-in entries skip parsing, leaving every cached byte and length at 0.
            if (isKeyIn) return;

            // _encryptedHash must be assigned before EncryptedDataLength runs, because that getter
            // checks IsEncryptedDataPresent, which reads the cached byte.
            _trackStatus = TrackStatus;
            _clearMaskSent = ClearMaskSent;
            _encryptedHash = EncryptedHashSent;

            _trackLength = TrackLength;
            _encryptedDataLength = EncryptedDataLength;
        }

        public int TrackLength
        {
            get
            {
                if (_isKeyIn)
                    return 0;

                // Track numbers 0, 1 and 2 read their length from positions 10, 12 and 14; any
                // other number falls through to 0.
                switch ( _trackNumber)
                {
                    case 0: {
                            byte t1Length = IDTechHelper.getByte(_swipe, 10);
                            return t1Length;
                    }

                    case 1: {
                            byte t2Length = IDTechHelper.getByte(_swipe, 12);
                            return t2Length;
                    }
                    case 2: {
                            byte t3Length = IDTechHelper.getByte(_swipe, 14);
                            return t3Length;
                    }
                }

                return 0;
            }
        }

        private byte TrackStatus
        {
            get
            {
                if (_isKeyIn)
                    return 0;
                return (IDTechHelper.getByte(_swipe, 8));
            }
        }

        private byte ClearMaskSent
        {
            get
            {
                if (_isKeyIn)
                    return 0;
                return (IDTechHelper.getByte(_swipe, 16));
            }
        }

        private byte EncryptedHashSent
        {
            get
            {
                if (_isKeyIn)
                    return 0;
                return (IDTechHelper.getByte(_swipe, 18));
            }
        }


        public bool IsDecodedDataPresent
        {
            get
            {
                return (!_isKeyIn && IDTechHelper.isOn(_trackStatus, this._trackNumber));
            }
        }

        public bool IsSamplingDataPresent
        {
            get {
                // The sampling flag for track n is tested with n + 3 on the same status byte used
                // for the decoded flag.
                return (!_isKeyIn && IDTechHelper.isOn(_trackStatus, (byte) (this._trackNumber + 3) ));
            }
        }

        public bool IsClearMaskSent
        {
            get {
                return  (!_isKeyIn &&  IDTechHelper.isOn(_clearMaskSent, this._trackNumber));
            }
        }


        public bool IsEncryptedDataPresent {
            get{
                return (!_isKeyIn && IDTechHelper.isOn(_encryptedHash, this._trackNumber));
            }
        }


        public bool IsHashDataPresent {
            get {
                // The hash flag shares its byte with the encrypted flag, offset by 3 from the
                // track number.
                return (!_isKeyIn && IDTechHelper.isOn(_encryptedHash, (byte)(this._trackNumber+3)));
            }
        }

        public int EncryptedDataLength{
            get
            {
                if (_isKeyIn)
                    return 0;

                if ( !IsEncryptedDataPresent ) 
                    return 0;
                
                // The track length is doubled to give the character count of the encrypted data.
                int dataLength = TrackLength * 2;

                int remainder = dataLength % 16;

                if ( remainder == 0 )
                    return dataLength; //no padding

                // pad up to the next full 16-character block
                return dataLength + ( 16 - remainder);
            }
        }

        public string maskData
        {
            get
            {

                if (_isKeyIn)
                    return "";

                // Uses the length cached at construction; Substring throws
                // ArgumentOutOfRangeException if TrackOffset plus that length runs past the end of
                // _swipe.
                return (IsClearMaskSent  ? _swipe.Substring(TrackOffset, _trackLength) : "");
            }
        }

        public string EncryptedData
        {
            get
            {
                if (_isKeyIn)
                    return "";

                // Reads the padded length cached at construction from EncryptedDataOffset;
                // Substring throws if that range exceeds the swipe.
                return ( IsEncryptedDataPresent  ? _swipe.Substring(EncryptedDataOffset, _encryptedDataLength) : "");
            }
        }
    }
        
}

/// <summary>
/// Classifies a raw service response by its first byte, entirely in the constructor, and exposes
/// the result through read-only properties. Service and ErrorCode start at 0xFF, and a null or
/// empty message leaves IsValidFormat false. A leading 0x7F needs at least three bytes and marks a
/// negative response, with the service taken from byte 1 and the error code from byte 2;
/// IsResponsePending is true only when that code is 0x78. Otherwise a first byte above 0x40 gives
/// the service, so 0x62 yields 0x22; any other first byte is invalid.
/// </summary>
internal class ServiceResponse {
    private const byte 
        ResponsePendingCode = 120,
        NegativeResponseService = 127;

    bool _isValidFormat;
    bool _isNegativeResponse;
    byte
        _service,
        _errorCode;

    public bool IsValidFormat {
        get { return _isValidFormat; }
        private set { _isValidFormat = value; }
    }

    public bool IsNegativeResponse {
        get { return _isNegativeResponse; }
        private set { _isNegativeResponse = value; }
    }

    public bool IsResponsePending => ErrorCode == 0x78;

    public byte Service {
        get { return _service; }
        private set { _service = value; }
    }

    public byte ErrorCode {
        get { return _errorCode; }
        private set { _errorCode = value; }
    }

    public ServiceResponse( byte[] message ) {
        Service = 0xFF;
        ErrorCode = 0xFF;

        if ( message == null )
            return;

        if ( message.Length < byte.MinValue + 1 )
            return;

        IsValidFormat = true;

        if ( message[byte.MinValue] == 0x7F ) {
            if ( message.Length < 3 ) {
                IsValidFormat = false;
                return;
            }

            IsNegativeResponse = true;
            Service = message[0x1];
            ErrorCode = message[0x2];
        }
        else
            if ( message[byte.MinValue] > 0x40 ) {
                Service = (byte)( message[byte.MinValue] - 0x40 );
            } else
                IsValidFormat = false;
    }
}

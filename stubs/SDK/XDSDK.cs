// Stand-in for the XD SDK's status codes (the SDK is not here). The names are the ones xd_callback2.cs
// switches on and forwards as event strings, misspellings included; the numbers are this stand-in's.
namespace XDSDK
{
    public enum STATUS
    {
        INIT_SUC,
        INIT_FAIL,
        LOGIN_SUCCESS,
        LOGIN_FIAL,
        PAY_SUCCESS,
        PAY_CANCEL,
        PAY_FAILED,
        PAY_PARAM_ERROR,
        ACTIVITY_SUCCESS,
        ACTIVITY_ACCOUNTFALED,
        ACTIVITY_PARAMERROR
    }
}

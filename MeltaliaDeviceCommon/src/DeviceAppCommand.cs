/*
 * Lists the status codes and commands that the device app's responses carry.
 */
namespace Meltalia.DeviceCommon
{
    /// <summary>
    /// Members have no explicit values, so they number from 0 in declaration order, with SUCCESS as
    /// 0. Inserting a member renumbers every later one, and default System.Text.Json writes an enum
    /// such as JsonResponse.result as that number.
    /// </summary>
    public enum DeviceAppStatus
    {
        SUCCESS,
        ERR_NOT_SUPPORTED_FUNCTION,
        ERR_INVALID_PARAMETER,
        ERR_FAIL_CONNECT_TO_DRIVER,
        ERR_FAIL_GET_DEVICES_LIST,
        ERR_NOT_IMPLEMENTED_YET,
        ERR_CALL_FAILED,
        ERR_UNINITIALIZED,
        ERR_NO_IMAGE_AVAILABE,
        ERR_IO_ERROR,
        ERR_FAIL_TO_INITIALIZE,
        ERR_DEVICE_NOT_SELECTED,
        ERR_DEVICE_NOT_CONNECTED,
        ERR_TOO_MANY_SENSORS,
        ERR_NO_CALIBRATION_FILE,
        ERR_NO_DEVICE_FOUND,
        ERR_DEVICE_IN_USE,
        ERR_CAPTURE_FAILED,
        ERR_DEVICE_API_FAILED,
        ERR_ABORT_UPLOADING,
        ERR_FREE_DLL,
        ERR_CAPTURE_CANCELLED,
        ERR_INVALID_STATUS,       
        ERR_PDF_FAILED,
        ERR_GENERIC,
        ERR_TIMEOUT
    }

    public enum DeviceAppCommand
    {
        INVALID,
        GET_DEVICES,
        CAPTURE,
        CANCEL,
        EXIT,
        SETUP
    }
}

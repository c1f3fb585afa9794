/*
 * Enums passed to native calls: detection callback events, GetImage formats and EnableLogs levels.
 */
namespace MarVis_Auth
{
    public enum DEVICE_DETECTION_EVENT
    {
        /// <summary>
        /// Implicit values 0 and 1 cross into native code, so member order matters.
        /// </summary>
        EVENT_DISCONNECTED,
        EVENT_CONNECTED
    }

    public enum IMAGE_FORMAT
    {
        BMP,
        RAW,
        K3,
        K7
    }

    public enum MARVIS_AUTH_LOG_LEVEL
    {
        MARVIS_AUTH_LOG_LEVEL_OFF,
        MARVIS_AUTH_LOG_LEVEL_ERROR
    }
}

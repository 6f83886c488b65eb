namespace Ixvera.ctlrsvc.Persist.Types
{
    /// <summary>
    /// Resource ids; a member's name is the XML element name of the resource.
    /// </summary>
    public enum Resources
    {
        RES_ROOT = 1,
        RES_MEDIA_TYPE = 16,
        RES_MEDIA = 17,
        RES_ENTRY = 52,
        RES_COUNTER = 54,
        RES_ERROR = 61,
        RES_JOB = 64,
        RES_JOB_LIST = 65,
        RES_FONT = 83,
        RES_FONT_SCALE = 84,
        RES_ACCOUNT = 95,
        RES_NETWORK_PORT = 98,
        RES_TRAY = 110,
        RES_QUEUE = 139,
        RES_HOST = 153,
        RES_MEDIA_LIST = 157,
        RES_CONTACT = 158,
        RES_GROUP = 183,
        RES_NOTE = 230
    }
}

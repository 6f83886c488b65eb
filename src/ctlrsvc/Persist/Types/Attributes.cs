/*
 * Lists the attribute ids that clients pass as int. ClientPersistAdaptor keys its table by these
 * members, and the members' names appear as element names in the saved XML. Changing a value
 * changes the id that clients must send, and renaming a member changes what is read from and
 * written to files.
 */
namespace Ixvera.ctlrsvc.Persist.Types
{
    /// <summary>
    /// Attribute ids; a member's name is the XML element name of the attribute.
    /// </summary>
    public enum Attributes
    {
        /// <summary>
        /// Any member not listed in ClientPersistAdaptor's table is handled as a plain string.
        /// </summary>
        ATTR_MEDIA_TYPE = 33,
        ATTR_MEDIA_PREPRINTED = 35,
        ATTR_PAPER_FORMAT = 38,
        ATTR_SHEET_COLOR = 46,
        ATTR_MEDIA_WEIGHT = 47,
        ATTR_NAME = 51,
        ATTR_INDEX = 65,
        ATTR_SHEET_WIDTH = 79,
        ATTR_SHEET_HEIGHT = 80,
        ATTR_ERROR_COUNT = 114,
        ATTR_JOB_STATE = 117,
        ATTR_NOTE_TEXT = 182,
        ATTR_ERROR_CODE = 189,
        ATTR_ERROR_TYPE = 190,
        ATTR_COUNTER_LIMIT = 207,
        ATTR_COUNTER_VALUE = 208,
        ATTR_ERROR_SUBCODE = 211,
        ATTR_ERROR_TEXT = 216,
        ATTR_FONT_TYPE = 239,
        ATTR_CHARSET_TYPE = 240,
        ATTR_FONT_PITCH = 245,
        ATTR_FONT_SIZE = 246,
        ATTR_FONT_BOLD = 247,
        ATTR_FONT_ITALIC = 248,
        ATTR_FONT_UNDERLINE = 249,
        ATTR_LINK_SPEED = 314,
        ATTR_LINK_DUPLEX = 315,
        ATTR_TRAY_LEVEL = 348,
        ATTR_TRAY_CAPACITY = 349,
        ATTR_MEDIA_DESCRIPTION = 384,
        ATTR_MEDIA_VENDOR = 385,
        ATTR_MEDIA_THICKNESS = 386,
        ATTR_MEDIA_SIDES = 387,
        ATTR_ERROR_SOURCE = 415,
        ATTR_ERROR_SEVERITY = 416,
        ATTR_MEDIA_MATERIAL = 430,
        ATTR_HOST_NAME = 526,
        ATTR_HOST_ADDRESS = 527,
        ATTR_ACCOUNT_USER = 528,
        /// <summary>
        /// In the tests' sample data this attribute is secret, so only the Secret calls reach it.
        /// </summary>
        ATTR_ACCOUNT_PASSWORD = 529,
        ATTR_ACCOUNT_DOMAIN = 530,
        ATTR_CONTACT_NAME = 580,
        ATTR_CONTACT_PHONE = 581,
        ATTR_WAIT_REASON = 611,
        /// <summary>
        /// Ids are not contiguous, so code must not treat them as array indexes.
        /// </summary>
        ATTR_JOB_PRIORITY = 1174
    }
}

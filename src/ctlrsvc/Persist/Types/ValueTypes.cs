namespace Ixvera.ctlrsvc.Persist.Types
{
    // Labels of the enum-valued attributes: the XML stores the label, the client sees the number.

    public enum RemBoolean { REM_FALSE, REM_TRUE = 1 }

    public enum PaperFormat { PAPER_FORMAT_A4 }

    public enum SheetColor { SHEET_COLOR_UNKNOWN }

    public enum MediaType { MEDIA_TYPE_UNKNOWN }

    public enum MediaMaterial { SI_MEDIA_MATERIAL_PLAIN_PAPER }

    public enum ErrorType { ERROR_TYPE_UNKNOWN }

    public enum WaitReason { WAIT_REASON_UNKNOWN }

    public enum FontType { FONT_TYPE_UNKNOWN }

    public enum CharsetType { CHARSET_TYPE_UNKNOWN }

    public enum LinkSpeed { LINK_SPEED_UNKNOWN }

    public enum LinkDuplex { LINK_DUPLEX_UNKNOWN }
}

/*
 * Maps each attribute id to an adaptor that converts between the text stored in XML and the text
 * clients see, judges whether stored text is valid, and supplies a default. There are three kinds:
 * StringAdaptor passes text through, IntegerAdaptor accepts only text that parses as int, and
 * EnumValueAdaptor<T> stores an enum label while clients see its number. Lookups of an unlisted
 * attribute fall back to the string adaptor. The adaptors hold no per-value state, so single
 * static instances are shared across all attributes and threads.
 */
using System;
using System.Collections.Generic;
using Ixvera.ctlrsvc.Persist.Core;

namespace Ixvera.ctlrsvc.Persist.Types
{
    /// <summary>
    /// Gives each attribute's adaptor: enum-valued and integer attributes are listed, any other
    /// attribute holds a string.
    /// </summary>
    public class ClientPersistAdaptor
    {
        /// <summary>
        /// This shared instance is returned for every attribute missing from the table.
        /// </summary>
        private static readonly IAdaptor mStringAdaptor = new StringAdaptor();
        private static readonly IAdaptor mIntegerAdaptor = new IntegerAdaptor();
        /// <summary>
        /// One instance serves all four RemBoolean attributes.
        /// </summary>
        private static readonly IAdaptor mRemBooleanAdaptor = new EnumValueAdaptor<RemBoolean>();

        /// <summary>
        /// Keys must be unique: a duplicate in this initializer makes Dictionary.Add throw, which
        /// fails the type's static initialization.
        /// </summary>
        private static readonly IDictionary<Attributes, IAdaptor> mAdaptors = new Dictionary<Attributes, IAdaptor>
        {
            { Attributes.ATTR_MEDIA_TYPE, new EnumValueAdaptor<MediaType>() },
            { Attributes.ATTR_MEDIA_PREPRINTED, mRemBooleanAdaptor },
            { Attributes.ATTR_PAPER_FORMAT, new EnumValueAdaptor<PaperFormat>() },
            { Attributes.ATTR_SHEET_COLOR, new EnumValueAdaptor<SheetColor>() },
            { Attributes.ATTR_MEDIA_MATERIAL, new EnumValueAdaptor<MediaMaterial>() },
            { Attributes.ATTR_ERROR_TYPE, new EnumValueAdaptor<ErrorType>() },
            { Attributes.ATTR_WAIT_REASON, new EnumValueAdaptor<WaitReason>() },
            { Attributes.ATTR_FONT_TYPE, new EnumValueAdaptor<FontType>() },
            { Attributes.ATTR_CHARSET_TYPE, new EnumValueAdaptor<CharsetType>() },
            { Attributes.ATTR_FONT_BOLD, mRemBooleanAdaptor },
            { Attributes.ATTR_FONT_ITALIC, mRemBooleanAdaptor },
            { Attributes.ATTR_FONT_UNDERLINE, mRemBooleanAdaptor },
            { Attributes.ATTR_LINK_SPEED, new EnumValueAdaptor<LinkSpeed>() },
            { Attributes.ATTR_LINK_DUPLEX, new EnumValueAdaptor<LinkDuplex>() },
            { Attributes.ATTR_MEDIA_WEIGHT, mIntegerAdaptor },
            { Attributes.ATTR_INDEX, mIntegerAdaptor },
            { Attributes.ATTR_SHEET_WIDTH, mIntegerAdaptor },
            { Attributes.ATTR_SHEET_HEIGHT, mIntegerAdaptor },
            { Attributes.ATTR_ERROR_COUNT, mIntegerAdaptor },
            { Attributes.ATTR_JOB_STATE, mIntegerAdaptor },
            { Attributes.ATTR_ERROR_CODE, mIntegerAdaptor },
            { Attributes.ATTR_COUNTER_LIMIT, mIntegerAdaptor },
            { Attributes.ATTR_COUNTER_VALUE, mIntegerAdaptor },
            { Attributes.ATTR_ERROR_SUBCODE, mIntegerAdaptor },
            { Attributes.ATTR_FONT_PITCH, mIntegerAdaptor },
            { Attributes.ATTR_FONT_SIZE, mIntegerAdaptor },
            { Attributes.ATTR_TRAY_LEVEL, mIntegerAdaptor },
            { Attributes.ATTR_TRAY_CAPACITY, mIntegerAdaptor },
            { Attributes.ATTR_MEDIA_THICKNESS, mIntegerAdaptor },
            { Attributes.ATTR_MEDIA_SIDES, mIntegerAdaptor },
            { Attributes.ATTR_ERROR_SEVERITY, mIntegerAdaptor },
            { Attributes.ATTR_JOB_PRIORITY, mIntegerAdaptor }
        };

        public IAdaptor this[Attributes attribute]
        {
            get
            {
                IAdaptor adaptor;
                // For example, ATTR_NAME (51) is not listed and gets the string adaptor, while
                // ATTR_MEDIA_WEIGHT (47) gets the integer adaptor.
                return mAdaptors.TryGetValue(attribute, out adaptor) ? adaptor : mStringAdaptor;
            }
        }
    }

    /// <summary>
    /// Strings are stored as the client gives them; any text is valid.
    /// </summary>
    internal class StringAdaptor : IAdaptor
    {
        /// <summary>
        /// This is true for the integer and enum adaptors, whose client form is a number.
        /// </summary>
        public virtual bool IsIntegerKind { get { return false; } }

        public virtual string GetDefault(string hint = "")
        {
            return string.Empty;
        }

        public virtual bool IsValidValue(string val)
        {
            return true;
        }

        public virtual string FromClient(Attributes attribute, string val)
        {
            return val;
        }

        public virtual string ToClient(string val)
        {
            return val;
        }

        /// <summary>
        /// This overload ignores attribute and dispatches to the virtual ToClient(string), so
        /// subclasses need only override the single-argument form.
        /// </summary>
        public string ToClient(Attributes attribute, string val)
        {
            return ToClient(val);
        }

        public int ToInteger(string val)
        {
            // Throws FormatException on non-numeric text and OverflowException outside Int32.
            return int.Parse(val);
        }
    }

    /// <summary>
    /// Integers are kept as text and are valid when they parse.
    /// </summary>
    internal class IntegerAdaptor : StringAdaptor
    {
        public override bool IsIntegerKind { get { return true; } }

        public override string GetDefault(string hint = "")
        {
            // The normalization test expects an unparsable stored weight such as "heavy" to be
            // saved back as this "0".
            return "0";
        }

        public override bool IsValidValue(string val)
        {
            int number;
            // Uses the default integer style, so "-5" and " 42 " pass while "heavy", "" and
            // "2147483648" fail.
            return int.TryParse(val, out number);
        }
    }

    /// <summary>
    /// The XML stores the enum's label and the client sees its number as text, e.g. "REM_TRUE"
    /// and "1". An unknown label or number throws AdaptorConversionException.
    /// </summary>
    internal class EnumValueAdaptor<T> : StringAdaptor where T : struct
    {
        /// <summary>
        /// There is one EnumAdaptor per closed type T, shared by every instance for that T.
        /// </summary>
        private static readonly EnumAdaptor<T> mEnumAdaptor = new EnumAdaptor<T>();

        public override bool IsIntegerKind { get { return true; } }

        /// <summary>
        /// Throws IndexOutOfRangeException for an enum without members. The normalization test
        /// expects an empty preprinted value to become "REM_FALSE".
        /// </summary>
        public override string GetDefault(string hint = "")
        {
            // The first label in value order.
            return Enum.GetNames(typeof(T))[0];
        }

        public override bool IsValidValue(string val)
        {
            T value;
            // Validity is judged on the stored label, not on the client number.
            return mEnumAdaptor.TryGetValue(val, out value);
        }

        public override string FromClient(Attributes attribute, string val)
        {
            int number;
            // The client must send a number. For example, "1" becomes the RemBoolean value 1 and
            // is stored as its label "REM_TRUE". Enum.ToObject accepts numbers without a member,
            // which leaves the rejection to GetLabelValue.
            if (!int.TryParse(val, out number))
                throw new AdaptorConversionException(typeof(T).Name, val);
            return mEnumAdaptor.GetLabelValue((T)Enum.ToObject(typeof(T), number));
        }

        public override string ToClient(string val)
        {
            // This is the reverse path: the label "REM_TRUE" becomes its enum value and then "1".
            // Convert.ToInt32 throws when an underlying value exceeds Int32.
            return Convert.ToInt32(mEnumAdaptor.GetEnumValue(val)).ToString();
        }
    }
}

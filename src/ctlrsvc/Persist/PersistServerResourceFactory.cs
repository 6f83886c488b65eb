/*
 * Fills the factory passed to Initialize with one default attribute list per resource type id, and
 * marks two list types as dynamic. Initialize is static and keeps no state of its own; every value
 * goes straight to the factory through AddTemplate or AddDynamicListTemplate. The factory also
 * builds each AttributeItem through CreateAttributeItem, so the attribute ids and their initial
 * values are checked against the factory's own rules, not here. Enumerated defaults are written as
 * their symbolic string names, such as "REM_FALSE" or "MEDIA_TYPE_UNKNOWN", so those attributes
 * start out as string attributes.
 */
using System.Collections.Generic;
using Ixvera.ctlrsvc.Persist;
using Ixvera.ctlrsvc.Persist.Core;
using Ixvera.ctlrsvc.Persist.Types;
using Ixvera.IFace.Persisti;

namespace Ixvera
{
    namespace ctlrsvc
    {
        namespace Persist
        {
            /// <summary>
            /// Registers default attribute templates keyed by resource type id. When a client
            /// creates a resource, each attribute in the matching template is created with the
            /// value given here.
            /// </summary>
            public class PersistServerResourceFactory
            {
                /// <summary>
                /// This method creates templates used for resources that are created in the persist administration.
                /// When a resource is created by the client the template is used to create the attributes for the resource.
                /// </summary>
                public static void Initialize(IPersistResourceFactory factory) 
                {
                    // Each entry pairs an attribute id with its initial value. An integer value
                    // creates an integer attribute and a string value creates a string attribute,
                    // and an empty string is a valid initial value.
                    factory.AddTemplate((int)Resources.RES_COUNTER, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_COUNTER_VALUE, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_COUNTER_LIMIT, 0) });
                    // This template sets the numeric size pair 2970 and 2100 next to the
                    // PAPER_FORMAT_A4 default, so if the format default is changed, those two
                    // values must be changed with it.
                    factory.AddTemplate((int)Resources.RES_MEDIA, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_PAPER_FORMAT, "PAPER_FORMAT_A4"), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_SHEET_COLOR, "SHEET_COLOR_UNKNOWN"), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_MEDIA_PREPRINTED, "REM_FALSE"), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_MEDIA_WEIGHT, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_MEDIA_TYPE, "MEDIA_TYPE_UNKNOWN"), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_NAME, ""), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_SHEET_HEIGHT, 2970), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_SHEET_WIDTH, 2100), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_MEDIA_DESCRIPTION, ""), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_MEDIA_VENDOR, ""), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_MEDIA_THICKNESS, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_MEDIA_SIDES, 1), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_MEDIA_MATERIAL, "SI_MEDIA_MATERIAL_PLAIN_PAPER")});
                    // An error resource starts with code, subcode, severity and count at 0, type
                    // set to ERROR_TYPE_UNKNOWN, and empty text and source. Severity is an integer
                    // here, while type is a symbolic string name.
                    factory.AddTemplate((int)Resources.RES_ERROR, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_ERROR_CODE, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_ERROR_SUBCODE, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_ERROR_TYPE, "ERROR_TYPE_UNKNOWN"), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_ERROR_SEVERITY, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_ERROR_COUNT, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_ERROR_TEXT, ""), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_ERROR_SOURCE, "")});
                    // RES_ENTRY holds only ATTR_INDEX at 0. The same index attribute also opens
                    // the job, queue, group, network port and tray templates, so all of these
                    // resource types start with index 0.
                    factory.AddTemplate((int)Resources.RES_ENTRY, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_INDEX, 0)});
                    // ATTR_JOB_PRIORITY starts at -1, unlike the other numeric defaults here, which
                    // start at 0 or 1.
                    factory.AddTemplate((int)Resources.RES_JOB, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_INDEX, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_JOB_STATE, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_WAIT_REASON, "WAIT_REASON_UNKNOWN"),  
                            factory.CreateAttributeItem((int)Attributes.ATTR_JOB_PRIORITY, -1)});
                    // RES_MEDIA_TYPE reuses the ATTR_MEDIA_TYPE id and the MEDIA_TYPE_UNKNOWN
                    // default from the RES_MEDIA template. If one of these defaults is changed
                    // without the other, the two resource types start with different media types.
                    factory.AddTemplate((int)Resources.RES_MEDIA_TYPE, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_MEDIA_TYPE, "MEDIA_TYPE_UNKNOWN")});
                    // The queue template is the same as the group template further down: index 0
                    // and an empty name.
                    factory.AddTemplate((int)Resources.RES_QUEUE, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_INDEX, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_NAME, "")});
                    // Both contact fields start as empty strings, so a new contact has no name or
                    // phone until a client sets them.
                    factory.AddTemplate((int)Resources.RES_CONTACT, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_CONTACT_NAME, ""), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_CONTACT_PHONE, "")});
                    factory.AddTemplate((int)Resources.RES_GROUP, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_INDEX, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_NAME, "")});
                    // The bold, italic and underline flags are stored as the string "REM_FALSE",
                    // the same way as ATTR_MEDIA_PREPRINTED, not as integers 0 or 1. Pitch and
                    // size start at 0.
                    factory.AddTemplate((int)Resources.RES_FONT, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_FONT_TYPE, "FONT_TYPE_UNKNOWN"), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_CHARSET_TYPE, "CHARSET_TYPE_UNKNOWN"), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_FONT_PITCH, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_FONT_SIZE, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_FONT_BOLD, "REM_FALSE"), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_FONT_ITALIC, "REM_FALSE"), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_FONT_UNDERLINE, "REM_FALSE")});
                    // RES_FONT_SCALE carries only ATTR_FONT_SIZE at 0. This is the same attribute
                    // id and default as the size in the RES_FONT template.
                    factory.AddTemplate((int)Resources.RES_FONT_SCALE, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_FONT_SIZE, 0)});
                    // User, password and domain all start as empty strings, so a new account
                    // resource has no credentials until a client writes them.
                    factory.AddTemplate((int)Resources.RES_ACCOUNT, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_ACCOUNT_USER, ""), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_ACCOUNT_PASSWORD, ""), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_ACCOUNT_DOMAIN, "")});
                    // A network port starts with index 0, and its link speed and duplex are set to
                    // their symbolic unknown values.
                    factory.AddTemplate((int)Resources.RES_NETWORK_PORT, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_INDEX, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_LINK_SPEED, "LINK_SPEED_UNKNOWN"), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_LINK_DUPLEX, "LINK_DUPLEX_UNKNOWN")});
                    // Host name and address both start empty, so a new host resource has no
                    // address until a client sets one.
                    factory.AddTemplate((int)Resources.RES_HOST, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_HOST_NAME, ""), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_HOST_ADDRESS, "")});
                    // A note resource holds a single text attribute, which starts as an empty
                    // string.
                    factory.AddTemplate((int)Resources.RES_NOTE, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_NOTE_TEXT, "")});
                    // A tray uses the same index and name pair as the queue and group templates,
                    // and adds capacity and level, both starting at 0.
                    factory.AddTemplate((int)Resources.RES_TRAY, new List<AttributeItem> { 
                            factory.CreateAttributeItem((int)Attributes.ATTR_INDEX, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_NAME, ""), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_TRAY_CAPACITY, 0), 
                            factory.CreateAttributeItem((int)Attributes.ATTR_TRAY_LEVEL, 0)});
                    // RES_MEDIA_LIST and RES_JOB_LIST are registered as dynamic lists and get no fixed attribute
                    // template.
                    factory.AddDynamicListTemplate((int)Resources.RES_MEDIA_LIST);
                    // RES_JOB has a fixed template above, but RES_JOB_LIST, like RES_MEDIA_LIST,
                    // is registered with only its type id and no attribute items.
                    factory.AddDynamicListTemplate((int)Resources.RES_JOB_LIST);
                }
            }
        }
    }
}

using System.Collections.Generic;
using Ixvera.ctlrsvc.Persist;
using Ixvera.ctlrsvc.Persist.Core;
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
                    factory.AddTemplate(54, new List<AttributeItem> { 
                            factory.CreateAttributeItem(208, 0), 
                            factory.CreateAttributeItem(207, 0) });
                    // This template sets the numeric size pair 2970 and 2100 next to the
                    // PAPER_FORMAT_A4 default, so if the format default is changed, those two
                    // values must be changed with it.
                    factory.AddTemplate(17, new List<AttributeItem> { 
                            factory.CreateAttributeItem(38, "PAPER_FORMAT_A4"), 
                            factory.CreateAttributeItem(46, "SHEET_COLOR_UNKNOWN"), 
                            factory.CreateAttributeItem(35, "REM_FALSE"), 
                            factory.CreateAttributeItem(47, 0), 
                            factory.CreateAttributeItem(33, "MEDIA_TYPE_UNKNOWN"), 
                            factory.CreateAttributeItem(51, ""), 
                            factory.CreateAttributeItem(80, 2970), 
                            factory.CreateAttributeItem(79, 2100), 
                            factory.CreateAttributeItem(384, ""), 
                            factory.CreateAttributeItem(385, ""), 
                            factory.CreateAttributeItem(386, 0), 
                            factory.CreateAttributeItem(387, 1), 
                            factory.CreateAttributeItem(430, "SI_MEDIA_MATERIAL_PLAIN_PAPER")});
                    factory.AddTemplate(61, new List<AttributeItem> { 
                            factory.CreateAttributeItem(189, 0), 
                            factory.CreateAttributeItem(211, 0), 
                            factory.CreateAttributeItem(190, "ERROR_TYPE_UNKNOWN"), 
                            factory.CreateAttributeItem(416, 0), 
                            factory.CreateAttributeItem(114, 0), 
                            factory.CreateAttributeItem(216, ""), 
                            factory.CreateAttributeItem(415, "")});
                    factory.AddTemplate(52, new List<AttributeItem> { 
                            factory.CreateAttributeItem(65, 0)});
                    // Attribute 1174 starts at -1, unlike the other numeric defaults here, which
                    // start at 0 or 1.
                    factory.AddTemplate(64, new List<AttributeItem> { 
                            factory.CreateAttributeItem(65, 0), 
                            factory.CreateAttributeItem(117, 0), 
                            factory.CreateAttributeItem(611, "WAIT_REASON_UNKNOWN"),  
                            factory.CreateAttributeItem(1174, -1)});
                    factory.AddTemplate(16, new List<AttributeItem> { 
                            factory.CreateAttributeItem(33, "MEDIA_TYPE_UNKNOWN")});
                    factory.AddTemplate(139, new List<AttributeItem> { 
                            factory.CreateAttributeItem(65, 0), 
                            factory.CreateAttributeItem(51, "")});
                    factory.AddTemplate(158, new List<AttributeItem> { 
                            factory.CreateAttributeItem(580, ""), 
                            factory.CreateAttributeItem(581, "")});
                    factory.AddTemplate(183, new List<AttributeItem> { 
                            factory.CreateAttributeItem(65, 0), 
                            factory.CreateAttributeItem(51, "")});
                    factory.AddTemplate(83, new List<AttributeItem> { 
                            factory.CreateAttributeItem(239, "FONT_TYPE_UNKNOWN"), 
                            factory.CreateAttributeItem(240, "CHARSET_TYPE_UNKNOWN"), 
                            factory.CreateAttributeItem(245, 0), 
                            factory.CreateAttributeItem(246, 0), 
                            factory.CreateAttributeItem(247, "REM_FALSE"), 
                            factory.CreateAttributeItem(248, "REM_FALSE"), 
                            factory.CreateAttributeItem(249, "REM_FALSE")});
                    factory.AddTemplate(84, new List<AttributeItem> { 
                            factory.CreateAttributeItem(246, 0)});
                    factory.AddTemplate(95, new List<AttributeItem> { 
                            factory.CreateAttributeItem(528, ""), 
                            factory.CreateAttributeItem(529, ""), 
                            factory.CreateAttributeItem(530, "")});
                    factory.AddTemplate(98, new List<AttributeItem> { 
                            factory.CreateAttributeItem(65, 0), 
                            factory.CreateAttributeItem(314, "LINK_SPEED_UNKNOWN"), 
                            factory.CreateAttributeItem(315, "LINK_DUPLEX_UNKNOWN")});
                    factory.AddTemplate(153, new List<AttributeItem> { 
                            factory.CreateAttributeItem(526, ""), 
                            factory.CreateAttributeItem(527, "")});
                    factory.AddTemplate(230, new List<AttributeItem> { 
                            factory.CreateAttributeItem(182, "")});
                    factory.AddTemplate(110, new List<AttributeItem> { 
                            factory.CreateAttributeItem(65, 0), 
                            factory.CreateAttributeItem(51, ""), 
                            factory.CreateAttributeItem(349, 0), 
                            factory.CreateAttributeItem(348, 0)});
                    // Types 157 and 65 are registered as dynamic lists and get no fixed attribute
                    // template.
                    factory.AddDynamicListTemplate(157);
                    factory.AddDynamicListTemplate(65);
                }
            }
        }
    }
}

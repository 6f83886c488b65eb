namespace Ixvera.ctlrsvc.Persist.Core
{
    using System.Collections.Generic;
    using IFace.Persisti;

    /// <summary>
    /// PersistResourceFactory is the reference implementation of the IPersistResourceFactory interface
    /// </summary>
    /// <seealso cref="IPersistCore.getResourceFactory"/>
    public interface IPersistResourceFactory
    {
        /// <summary>
        /// Add generated template to template storage
        /// </summary>
        /// <param name="resourceID">id of the template resource</param>
        /// <param name="attributes">the attributes that should be added to the template</param>
        void AddTemplate(int resourceID, List<AttributeItem> attributes);
        /// <summary>
        /// Add generated (empty) dynamic list template to template storage
        /// </summary>
        /// <param name="resourceID">id of the dynamic list resource</param>
        void AddDynamicListTemplate(int resourceID);

        /// <summary>
        /// Factory method for attribute creation
        /// </summary>
        /// <param name="attributeID">id of the attribute</param>
        /// <param name="val">  the init value</param>
        /// <returns>the templated attribute item which attribute populated</returns>
        AttributeItem CreateAttributeItem(int attributeID, int val, bool notify = false);

        /// <summary>
        /// Overload for string-valued attributes.
        /// </summary>
        AttributeItem CreateAttributeItem(int attributeID, string val, bool notify = false);
    }
}

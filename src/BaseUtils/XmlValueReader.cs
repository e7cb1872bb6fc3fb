/*
 * Builds objects from XML elements by reflection, filling each public property with the text of
 * the child element of the same name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace EftUpdateAgent.BaseUtils
{
    /// <summary>
    /// 由 XML 节点生成对象
    /// </summary>
    public static class XmlValueReader
    {
        /// <summary>
        /// 对每个 nodeName 节点（parentNodeName 不为空时只取其下的）生成一个与 template 同类型的对象，
        /// 其公有属性取自同名子节点
        /// </summary>
        public static List<Object> fetchObject(XmlDocument doc, Object template, string parentNodeName, string nodeName)
        {
            List<Object> result = new List<Object>();
            // Without a parent name, this takes every element of that name at any depth, in
            // document order. With one, it takes only those directly under a parent of that name.
            XmlNodeList nodes = parentNodeName == null ? doc.GetElementsByTagName(nodeName) : doc.SelectNodes("//" + parentNodeName + "/" + nodeName);
            foreach (XmlNode node in nodes)
            {
                // The template only supplies the type, which needs a parameterless constructor.
                // Each public property must accept a string, and one with no matching child keeps
                // its default.
                Object item = Activator.CreateInstance(template.GetType());
                foreach (PropertyInfo property in template.GetType().GetProperties())
                {
                    XmlElement child = node[property.Name];
                    if (child != null)
                    {
                        property.SetValue(item, child.InnerText, null);
                    }
                }
                result.Add(item);
            }
            return result;
        }
    }
}

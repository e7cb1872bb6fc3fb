/*
 * Reads named entries from the assembly's Properties.Resources table, cast to the caller's type;
 * an unknown name gives null, which throws when T is a value type.
 */
using System.Resources;

namespace EftUpdateAgent.BaseUtils
{
    /// <summary>
    /// 程序资源读取
    /// </summary>
    public static class CFileOper
    {
        private static ResourceManager _resourceManager = new ResourceManager("EftUpdateAgent.Properties.Resources", typeof(CFileOper).Assembly);

        /// <summary>
        /// 按名称读取嵌入资源中的值
        /// </summary>
        public static T GetResValueByName<T>(string name)
        {
            return (T)_resourceManager.GetObject(name);
        }
    }
}

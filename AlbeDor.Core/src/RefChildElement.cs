using AlbeDor.Core.Elements;

namespace AlbeDor.Core
{
    /// <summary>
    /// 引用子元素
    /// </summary>
    public class RefChildElement
    {
        /// <summary>
        /// 元素
        /// </summary>
        public LcElement Element { get; set; }

        /// <summary>
        /// 引用对象
        /// </summary>
        public IElementContainerRef RefObject { get; set; }

        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="element"></param>
        /// <param name="refObject"></param>
        public RefChildElement(LcElement element, IElementContainerRef refObject)
        {
            Element = element;
            RefObject = refObject;
        }
    }
}

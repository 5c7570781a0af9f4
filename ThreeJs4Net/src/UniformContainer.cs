using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    // recursively builds a flat uniform structure, suitable for upload and getUniformList
    public class UniformContainer
    {
        public ListEx<IUniform> seq = new ListEx<IUniform>();
        public JsObj<IUniform> map = new JsObj<IUniform>();
    }
}

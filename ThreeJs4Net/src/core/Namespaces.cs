// Namespaces that files of this assembly import; their types live in ThreeJs4Net itself.
namespace ThreeJs4Net.Materials { }
namespace ThreeJs4Net.Cameras { }
namespace ThreeJs4Net.math { }
namespace ThreeJs4Net.objects { }
namespace ThreeJs4Net.cores { }
namespace AlbeDor.MathLib.Geometries { }
namespace AlbeDor.Runtime.CadCanvasGL { }

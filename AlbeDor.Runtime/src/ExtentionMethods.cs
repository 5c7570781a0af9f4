using System.Text.Encodings.Web;
using System.Text.Json;

namespace AlbeDor.Runtime
{
}

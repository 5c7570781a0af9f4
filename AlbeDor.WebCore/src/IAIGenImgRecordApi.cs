/*
 * Declares the create and edit operations for records passed as loosely typed JSON objects, each
 * reporting its outcome as a CallResult.
 */
using Newtonsoft.Json.Linq;

namespace AlbeDor.WebCore
{
    public interface IAIGenImgRecordApi
    {
        public CallResult CreateAIGenImgRecord(JObject aiGenImgRecord);

        public CallResult EditAIGenImgRecord(JObject jobj);

    }

}

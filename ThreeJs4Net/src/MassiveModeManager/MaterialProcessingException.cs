/*
 * Reports a failed material step, keeping the id and prefixing it to the message, e.g. id "m1" and
 * "bad map" give "Material processing failed for 'm1': bad map".
 */
using System;

namespace ThreeJs4Net.MassiveModeManager
{
    public class MaterialProcessingException : MassiveModelManagerException
    {
        public string MaterialId { get; }

        public MaterialProcessingException(string materialId, string message)
            : base($"Material processing failed for '{materialId}': {message}")
        {
            MaterialId = materialId;
        }

        public MaterialProcessingException(string materialId, string message, Exception innerException)
            : base($"Material processing failed for '{materialId}': {message}", innerException)
        {
            MaterialId = materialId;
        }
    }
}

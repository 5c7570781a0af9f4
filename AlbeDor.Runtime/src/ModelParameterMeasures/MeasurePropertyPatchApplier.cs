/*
 * Sets public instance properties or fields of any object by name from a sequence of patches,
 * either as a dry run (Preview) or for real (Apply). Both go through ApplyCore, which runs each
 * patch on its own so that one failing patch does not stop the rest. For each patch ApplyOne trims
 * the key, finds an accessor, reads the current value, checks the mode, converts the new value to
 * the member's type, skips it when nothing would change, and only then writes. Patches end up in
 * AppliedPatches or SkippedPatches, and problems are recorded as Error diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlbeDor.Core;

namespace AlbeDor.Runtime.ModelParameterMeasures
{
    public class MeasurePropertyPatchApplier : IMeasurePropertyPatchApplier
    {
        /// <summary>
        /// Web defaults give case-insensitive, camelCase property matching and let numbers be read
        /// from JSON strings; they are used only when the patch value is a JsonElement or JsonNode.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// The getter is still called and AppliedPatches lists what Apply would change, but the
        /// target is never written.
        /// </summary>
        public MeasurePropertyPatchApplyResult Preview(object target, IEnumerable<MeasurePropertyPatch> patches)
        {
            return ApplyCore(target, patches, write: false);
        }

        public MeasurePropertyPatchApplyResult Apply(object target, IEnumerable<MeasurePropertyPatch> patches)
        {
            return ApplyCore(target, patches, write: true);
        }

        /// <summary>
        /// A null target yields one error and no patch is examined; a null sequence yields an empty
        /// result with no diagnostics.
        /// </summary>
        private static MeasurePropertyPatchApplyResult ApplyCore(
            object target,
            IEnumerable<MeasurePropertyPatch> patches,
            bool write)
        {
            var result = new MeasurePropertyPatchApplyResult();
            if (target == null)
            {
                result.Diagnostics.Add(MeasureDiagnostic.Error(
                    "ElementContextInvalid",
                    "Patch target is required."));
                return result;
            }

            if (patches == null)
            {
                return result;
            }

            // Patches run in sequence order. With write true a later patch on the same key sees
            // the earlier one's value, but in Preview it still sees the original, so results for
            // repeated keys can differ between the two modes.
            foreach (var patch in patches)
            {
                ApplyOne(target, patch, result, write);
            }

            return result;
        }

        private static void ApplyOne(
            object target,
            MeasurePropertyPatch patch,
            MeasurePropertyPatchApplyResult result,
            bool write)
        {
            if (patch == null)
            {
                result.Diagnostics.Add(MeasureDiagnostic.Error(
                    "PropertyPatchInvalid",
                    "Patch is required."));
                return;
            }

            // The trimmed key is written back into the caller's patch object, even in Preview, so
            // diagnostics and result lists carry the trimmed key.
            patch.PropertyKey = patch.PropertyKey?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(patch.PropertyKey))
            {
                result.Diagnostics.Add(CreateDiagnostic(
                    patch,
                    "PropertyPatchInvalid",
                    "Patch PropertyKey is required."));
                return;
            }

            // Name lookup is exact and case-sensitive, because no IgnoreCase flag is passed.
            if (!TryGetAccessor(target, patch.PropertyKey, out var accessor))
            {
                result.Diagnostics.Add(CreateDiagnostic(
                    patch,
                    "PropertyPatchPropertyMissing",
                    $"Patch target {target.GetType().Name} does not contain writable property or field {patch.PropertyKey}."));
                return;
            }

            object currentValue;
            try
            {
                currentValue = accessor.GetValue(target);
            }
            catch (Exception ex)
            {
                result.Diagnostics.Add(CreateDiagnostic(
                    patch,
                    "PropertyPatchApplyFailed",
                    $"Failed to read property {patch.PropertyKey}: {ex.Message}"));
                return;
            }

            // The mode is checked before conversion, so a FillEmpty patch over a non-empty value
            // is skipped even if its value could not be converted.
            if (!ShouldApply(patch.Mode, currentValue, patch, result))
            {
                result.SkippedPatches.Add(patch);
                return;
            }

            if (!TryConvertValue(patch.Value, accessor.ValueType, out var convertedValue, out var convertError))
            {
                result.Diagnostics.Add(CreateDiagnostic(
                    patch,
                    "PropertyPatchValueInvalid",
                    $"Patch value for {patch.PropertyKey} is invalid: {convertError}"));
                return;
            }

            // A patch whose converted value equals the current one is skipped, so re-running the
            // same patches reports them as skipped, not applied.
            if (ValuesEqual(currentValue, convertedValue))
            {
                result.SkippedPatches.Add(patch);
                return;
            }

            // In Preview nothing here can throw, so setter failures only surface during Apply.
            try
            {
                if (write)
                {
                    accessor.SetValue(target, convertedValue);
                }

                result.AppliedPatches.Add(patch);
            }
            catch (Exception ex)
            {
                result.Diagnostics.Add(CreateDiagnostic(
                    patch,
                    "PropertyPatchApplyFailed",
                    $"Failed to apply property {patch.PropertyKey}: {ex.Message}"));
            }
        }

        /// <summary>
        /// MergeList is handled here exactly like Overwrite. For an unknown mode a diagnostic is
        /// added and false is returned, so ApplyOne also puts that patch in SkippedPatches.
        /// </summary>
        private static bool ShouldApply(
            MeasurePropertyPatchMode mode,
            object currentValue,
            MeasurePropertyPatch patch,
            MeasurePropertyPatchApplyResult result)
        {
            switch (mode)
            {
                case MeasurePropertyPatchMode.FillEmpty:
                    return IsEmpty(currentValue);
                case MeasurePropertyPatchMode.Overwrite:
                case MeasurePropertyPatchMode.MergeList:
                    return true;
                default:
                    result.Diagnostics.Add(CreateDiagnostic(
                        patch,
                        "PropertyPatchInvalid",
                        $"Unsupported patch mode {mode}."));
                    return false;
            }
        }

        /// <summary>
        /// Only null or whitespace-only strings count as empty; 0, false or an empty collection are
        /// not empty, so FillEmpty leaves them alone.
        /// </summary>
        private static bool IsEmpty(object value)
        {
            if (value == null)
            {
                return true;
            }

            return value is string text && string.IsNullOrWhiteSpace(text);
        }

        /// <summary>
        /// Equality is decided by the current value's Equals, so reference types without an Equals
        /// override compare by identity and a freshly deserialized object never counts as equal.
        /// </summary>
        private static bool ValuesEqual(object currentValue, object newValue)
        {
            if (currentValue == null || newValue == null)
            {
                return currentValue == null && newValue == null;
            }

            return currentValue.Equals(newValue);
        }

        /// <summary>
        /// A property needs both a getter and a setter and wins over a field. If a property of that
        /// name exists but cannot be written, a same-named non-readonly field is tried next.
        /// </summary>
        private static bool TryGetAccessor(object target, string propertyKey, out PropertyAccessor accessor)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            var type = target.GetType();

            var property = type.GetProperty(propertyKey, flags);
            if (property != null && property.CanRead && property.CanWrite)
            {
                accessor = new PropertyAccessor(property);
                return true;
            }

            var field = type.GetField(propertyKey, flags);
            if (field != null && !field.IsInitOnly)
            {
                accessor = new PropertyAccessor(field);
                return true;
            }

            accessor = default;
            return false;
        }

        /// <summary>
        /// Tried in order: null, already-assignable instance, JSON element or node, enum, then
        /// Convert.ChangeType. For example, "3" for an int? target unwraps to int, falls through to
        /// ChangeType with invariant culture, and becomes boxed 3. Null succeeds for reference
        /// types and Nullable&lt;T&gt; but fails for plain value types.
        /// </summary>
        private static bool TryConvertValue(
            object value,
            Type targetType,
            out object convertedValue,
            out string error)
        {
            error = string.Empty;
            var underlyingType = Nullable.GetUnderlyingType(targetType);
            var convertType = underlyingType ?? targetType;

            if (value == null)
            {
                if (!convertType.IsValueType || underlyingType != null)
                {
                    convertedValue = null;
                    return true;
                }

                convertedValue = null;
                error = $"null cannot be assigned to {targetType.Name}.";
                return false;
            }

            // Values already of the target type, or of a subtype, are used as they are without
            // copying.
            if (convertType.IsInstanceOfType(value))
            {
                convertedValue = value;
                return true;
            }

            try
            {
                if (value is JsonElement jsonElement)
                {
                    convertedValue = JsonSerializer.Deserialize(jsonElement, convertType, JsonOptions);
                    return true;
                }

                if (value is JsonNode jsonNode)
                {
                    convertedValue = jsonNode.Deserialize(convertType, JsonOptions);
                    return true;
                }

                // Strings are parsed by enum member name ignoring case, for example "red"; other
                // values such as 2 are mapped by number through Enum.ToObject.
                if (convertType.IsEnum)
                {
                    convertedValue = value is string text
                        ? System.Enum.Parse(convertType, text, ignoreCase: true)
                        : System.Enum.ToObject(convertType, value);
                    return true;
                }

                convertedValue = Convert.ChangeType(value, convertType, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex)
            {
                // Any conversion exception becomes an error message instead of propagating, and
                // ApplyOne turns it into a PropertyPatchValueInvalid diagnostic.
                convertedValue = null;
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Needs a non-null patch; ApplyOne's null-patch case builds its diagnostic with
        /// MeasureDiagnostic.Error instead.
        /// </summary>
        private static MeasureDiagnostic CreateDiagnostic(MeasurePropertyPatch patch, string code, string message)
        {
            return new MeasureDiagnostic
            {
                Severity = MeasureSeverity.Error,
                Code = code,
                ModuleKey = patch.ModuleKey,
                PropertyKey = patch.PropertyKey,
                Message = message
            };
        }

        /// <summary>
        /// Holds exactly one of property or field, chosen by the constructor. A default instance
        /// has neither, so GetValue returns null and SetValue does nothing.
        /// </summary>
        private readonly struct PropertyAccessor
        {
            private readonly PropertyInfo property;
            private readonly FieldInfo field;

            public PropertyAccessor(PropertyInfo property)
            {
                this.property = property;
                this.field = null;
                ValueType = property.PropertyType;
            }

            public PropertyAccessor(FieldInfo field)
            {
                this.field = field;
                this.property = null;
                ValueType = field.FieldType;
            }

            public Type ValueType { get; }

            public object GetValue(object target)
            {
                return property != null ? property.GetValue(target) : field?.GetValue(target);
            }

            public void SetValue(object target, object value)
            {
                // For LcObject targets, properties are written through SetProperty by name rather
                // than by reflection; fields on an LcObject still go through FieldInfo.
                if (target is LcObject lcObject && property != null)
                {
                    lcObject.SetProperty(property.Name, value, true);
                    return;
                }

                if (property != null)
                {
                    property.SetValue(target, value);
                    return;
                }

                field?.SetValue(target, value);
            }
        }
    }
}

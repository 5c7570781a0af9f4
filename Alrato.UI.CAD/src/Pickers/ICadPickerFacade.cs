/*
 * Defines the pick modes and outcome statuses, and a facade that opens colour and lineweight
 * pickers from options and returns a typed result with its status.
 */
using Alrato.UI.CAD.Values;

namespace Alrato.UI.CAD.Pickers;

public enum CadPickMode { Point, Distance, Entity }

public enum CadPickerStatus { Confirmed, Cancelled, Failed }

public interface ICadPickerFacade
{
    CadPickerResult<CadColorValue> PickColor(CadColorPickerOptions options);
    CadPickerResult<CadLineweightValue> PickLineweight(CadLineweightPickerOptions options);
}

/*
 * Parameter provider for a 2D curve element: a ParamCurve2dDealer holds the parameters, Execute
 * runs it and writes the result back to the target curve element, and the dictionary methods store
 * and restore the dealer.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    public class Curve2dParameterProvider : ParameterProvider
    {
		public ParamCurve2dDealer Dealer { get; set; }

		private Curve2dParameterProvider() : base(null) { }
		public Curve2dParameterProvider(LcCurve2d targetCurve) : base(targetCurve) { }
		public Curve2dParameterProvider(LcCurve2d targetCurve, string mode) : base(targetCurve)
		{
			// The dealer gets a clone of the element's curve, so evaluation works on a copy until
			// SetCurveElement writes it back.
			Curve2d curve = targetCurve.Curve.Clone();
			Dealer = new ParamCurve2dDealer(curve, mode);
		}

		public override void Execute(ParamExecutor executor)
		{
			Dealer.Execute(executor);
			Dealer.SetCurveElement(Target as LcCurve2d);
		}

        public override bool Set(ParameterProvider newObj)
        {
			var curve = newObj as Curve2dParameterProvider;
			return Dealer.Set(curve.Dealer);
		}

        public override ParameterProvider Clone()
        {
			return new Curve2dParameterProvider()
			{
				Dealer = Dealer.Clone(),
				Target = Target
			};
		}

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
			dict = base.ToDictionary(dict);
			dict.Add(nameof(Dealer), Dealer);
			return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
			base.FromDictionary(props);
			Dealer = props.GetObject<ParamCurve2dDealer>(nameof(Dealer));
			// A restored dealer gets a fresh clone of the target element's curve, as the
			// two-argument constructor does.
			Dealer.Target = (Target as LcCurve2d).Curve.Clone();
		}
    }
}

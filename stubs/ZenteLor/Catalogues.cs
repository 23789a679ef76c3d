// Stand-in for the maker's number format, regression and risk catalogues.
using System;
using System.Collections.Generic;
using ZenteLor.Portfolio;

namespace ZenteLor.Math
{
	public enum FormatDecimalType
	{
		DecimalDigit,
	}
}

namespace ZenteLor.Mathematics.Regression.Datafit
{
	public class DataFitInternalModel
	{
		internal DataFitInternalModel(int? dataFitModelId) => DataFitModelId = dataFitModelId;

		public int? DataFitModelId { get; }
	}

	public static class DataFitInternalModels
	{
		// One variable: linear, quadratic, cubic, exponential, power, logarithmic.
		private static readonly DataFitInternalModel[] OneVariable = { new(1), new(2), new(3), new(4), new(5), new(6) };

		// Several variables: multiple linear.
		private static readonly DataFitInternalModel[] SeveralVariables = { new(1) };

		// The equations available for that many selected variables, the default first.
		public static IReadOnlyList<DataFitInternalModel> All(int variableCount) => variableCount > 1 ? SeveralVariables : OneVariable;
	}
}

namespace ZenteLor.Portfolio
{
	public enum StatisticalAnalysisIndicator
	{
		EnergyProductionCost,
	}
}

namespace ZenteLor.Risk
{
	public static class SensitivityAnalysis
	{
		// Per megawatt-hour.
		public static double GetDefaultThreshold(StatisticalAnalysisIndicator indicator) => indicator switch
		{
			StatisticalAnalysisIndicator.EnergyProductionCost => 100,
			_ => throw new ArgumentOutOfRangeException(nameof(indicator)),
		};
	}
}

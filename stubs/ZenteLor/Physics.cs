// Stand-in for the maker's units library: a value times a unit is a quantity in the SI base unit.
namespace ZenteLor.Physics
{
	public sealed class Unit
	{
		private readonly double toBase;

		internal Unit(double toBase) => this.toBase = toBase;

		public static Quantity operator *(double value, Unit unit) => new Quantity(value * unit.toBase);
	}

	public readonly struct Quantity
	{
		private readonly double value;

		internal Quantity(double value) => this.value = value;

		public double Get() => value;
	}

	// In kilograms.
	public static class Mass
	{
		public static readonly Unit TonUS = new Unit(907.18474);
	}

	// In currency per joule.
	public static class EnergyRate
	{
		public static readonly Unit PerMegaWattHour = new Unit(1 / 3.6e9);
	}
}

namespace Aperture.Bim
{
	using Rhino;

	/// <summary>
	/// How a host's internal drawing units relate to the units a model declares (and back).
	/// </summary>
	public static class BimUnits
	{
		/// <summary>
		/// The unit system values leave the host in: feet.
		/// </summary>
		public const UnitSystem HostInternalUnits = UnitSystem.Feet;

		/// <summary>
		/// The multiplier that turns a value expressed in <paramref name="from"/> into the <paramref name="target"/> system, so
		/// <c>value_in_target = value_in_from × Scale(from, target)</c>. Either being unset or unknown gives 1, so the geometry is
		/// left as it is rather than divided by zero.
		/// </summary>
		public static double Scale(UnitSystem from, UnitSystem target)
		{
			// An unset side leaves geometry unscaled rather than producing a zero factor.
			if (from == UnitSystem.None || target == UnitSystem.None)
				return 1;
			// The same system skips the division and gives exactly 1.
			if (from == target)
				return 1;
			double fromMeters = MetersPer(from);
			double targetMeters = MetersPer(target);
			// A system missing from the table gives 0 meters and falls back to 1. Feet to meters
			// gives 0.3048 / 1 = 0.3048, so 10 ft is 3.048 m; millimeters to feet gives 0.001 /
			// 0.3048 ≈ 0.00328.
			return fromMeters <= 0 || targetMeters <= 0 ? 1 : fromMeters / targetMeters;
		}

		/// <summary>
		/// Any unit system not listed, custom units included, maps to 0, which Scale turns into a
		/// factor of 1.
		/// </summary>
		private static double MetersPer(UnitSystem unit) => unit switch
		{
			UnitSystem.Microns => 1e-6,
			UnitSystem.Millimeters => 1e-3,
			UnitSystem.Centimeters => 1e-2,
			UnitSystem.Decimeters => 1e-1,
			UnitSystem.Meters => 1,
			UnitSystem.Dekameters => 10,
			UnitSystem.Hectometers => 100,
			UnitSystem.Kilometers => 1e3,
			UnitSystem.Microinches => 2.54e-8,
			UnitSystem.Mils => 2.54e-5,
			UnitSystem.Inches => 0.0254,
			UnitSystem.Feet => 0.3048,
			UnitSystem.Yards => 0.9144,
			UnitSystem.Miles => 1609.344,
			UnitSystem.NauticalMiles => 1852,
			_ => 0, // None / unset
		};

		/// <summary>
		/// The multiplier from the host's internal units (<see cref="HostInternalUnits"/>) into <paramref name="target"/>.
		/// </summary>
		public static double FromHost(UnitSystem target) => Scale(HostInternalUnits, target);

		/// <summary>Whether a target system is one the units table can scale into. <see cref="UnitSystem.None"/> is the one it cannot.</summary>
		public static bool IsUsableTarget(UnitSystem target) => target != UnitSystem.None;

		/// <summary>As <see cref="Scale(UnitSystem, UnitSystem)"/>, from a declared name — an undeclared one gives 1.</summary>
		public static double Scale(string declaredUnits, UnitSystem target) => string.IsNullOrWhiteSpace(declaredUnits) ? 1 : Scale(Parse(declaredUnits), target);

		/// <summary>A declared unit-system name as a system, None when it is not one this table recognises.</summary>
		public static UnitSystem Parse(string name) => name.Trim().ToLowerInvariant() switch
		{
			"mm" or "millimeter" or "millimeters" or "millimetre" or "millimetres" => UnitSystem.Millimeters,
			"cm" or "centimeter" or "centimeters" or "centimetre" or "centimetres" => UnitSystem.Centimeters,
			"m" or "meter" or "meters" or "metre" or "metres" => UnitSystem.Meters,
			"ft" or "foot" or "feet" => UnitSystem.Feet,
			"in" or "inch" or "inches" => UnitSystem.Inches,
			_ => UnitSystem.None,
		};
	}
}

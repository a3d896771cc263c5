/*
 * Computes the great-circle distance in kilometres between two points given in degrees, using the
 * haversine formula. Inputs and results are decimal, but all trigonometry runs in double through
 * DecimalMath.
 */
using System;

namespace ServiceCensusCore
{
  public class GeoUtilities
  {

    // Radius of the Earth in kilometers
    private const decimal EarthRadiusKm = 6371.0m;

    // Calculate the distance between two coordinates using the Haversine formula
    public static decimal CalculateDistanceKm(decimal lat1, decimal lon1, decimal lat2, decimal lon2)
    {
      // Convert latitude and longitude to radians
      decimal latRad1 = DegreesToRadians(lat1);
      decimal lonRad1 = DegreesToRadians(lon1);
      decimal latRad2 = DegreesToRadians(lat2);
      decimal lonRad2 = DegreesToRadians(lon2);

      // Calculate differences
      decimal dLat = latRad2 - latRad1;
      decimal dLon = lonRad2 - lonRad1;

      // Haversine formula
      decimal a = DecimalMath.Sin(dLat / 2) * DecimalMath.Sin(dLat / 2) +
                  DecimalMath.Cos(latRad1) * DecimalMath.Cos(latRad2) *
                  DecimalMath.Sin(dLon / 2) * DecimalMath.Sin(dLon / 2);
      // c is the central angle in radians. For (0,0) to (0,1): dLon = 0.017453, a = 0.00007615, c
      // = 0.017453, and the distance is about 111.19 km.
      decimal c = 2 * DecimalMath.Atan2(DecimalMath.Sqrt(a), DecimalMath.Sqrt(1 - a));

      // Distance in kilometers
      decimal distanceKm = EarthRadiusKm * c;

      return distanceKm;
    }

    // Convert degrees to radians
    private static decimal DegreesToRadians(decimal degrees)
    {
      // Math.PI is converted to decimal, so the conversion keeps only double precision.
      return degrees * (decimal)Math.PI / 180;
    }
  }
  // Custom decimal math functions
  public static class DecimalMath
  {
    public static decimal Sin(decimal value)
    {
      // Each helper round-trips through double. A NaN or infinite double, such as Math.Sqrt of a
      // negative value, makes the cast to decimal throw OverflowException.
      return (decimal)Math.Sin((double)value);
    }

    public static decimal Cos(decimal value)
    {
      return (decimal)Math.Cos((double)value);
    }

    public static decimal Sqrt(decimal value)
    {
      return (decimal)Math.Sqrt((double)value);
    }

    public static decimal Atan2(decimal y, decimal x)
    {
      return (decimal)Math.Atan2((double)y, (double)x);
    }
  }
}

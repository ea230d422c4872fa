namespace ImageClasses;

using System;

/// <summary>
/// Generates normally distributed numbers. Each operation makes two Gaussians for the price of one, the second one is cached for the next call.
/// </summary>
public class RandomGaussian
{
	private readonly Random _random;

	private bool _hasAnotherDeviate;
	private double _otherGaussianDeviate;

	/// <summary>
	/// Initializes a new instance of the RandomGaussian class.
	/// </summary>
	public RandomGaussian() : this(new Random())
	{ }

	/// <summary>
	/// Initializes a new instance of the RandomGaussian class
	/// with the specified random number generator seed.
	/// </summary>
	/// <param name="seed">The generator seed to use.</param>
	public RandomGaussian(int seed) : this(new Random(seed))
	{ }

	/// <summary>
	/// Initializes a new instance of the RandomGaussian class
	/// on top of the specified random number generator.
	/// </summary>
	/// <param name="random">Random number generator the Gaussian generator will use.</param>
	public RandomGaussian(Random random)
	{
		_random = random;
	}

	/// <summary>
	/// Computes a normally distributed random number.
	/// </summary>
	/// <returns>
	/// A normally distributed number. This number can be positive or negative.
	/// </returns>
	public double NextGaussian()
	{
		// Return the deviate cached by the previous call. Every second call uses no uniform draws.
		if (_hasAnotherDeviate)
		{
			_hasAnotherDeviate = false;
			return _otherGaussianDeviate;
		}

		double rsq, x1, x2;
		do
		{
			x1 = this.UniformDeviate(-1.0, 1.0);
			x2 = this.UniformDeviate(-1.0, 1.0);
			rsq = x1 * x1 + x2 * x2;
		} while (rsq >= 1.0 || rsq == 0.0);

		// Example: x1=0.3 and x2=0.4 give rsq 0.25 and fac about 3.33. This call returns about
		// 1.33 and caches about 1.00.
		double fac = Math.Sqrt(-2.0 * Math.Log(rsq) / rsq);
		_otherGaussianDeviate = x1 * fac;
		_hasAnotherDeviate = true;

		return x2 * fac;
	}

	/// <summary>
	/// Maps NextDouble's [0,1) onto [min,max).
	/// </summary>
	public double UniformDeviate(double min, double max)
	{
		return (max - min) * _random.NextDouble() + min;
	}

	public double NextDouble()
	{
		return _random.NextDouble();
	}
}

/*
 * Wraps a native rational value read as a 64-bit numerator and denominator; each getter checks the
 * handle and calls the native library, and GetDecimal divides the two in decimal. Disposal and
 * finalization release the handle once.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;
using System.Security;


namespace Galrenor.ClientAPI
{
	public class Scalar :IDisposable
	{
		unsafe internal Scalar (void * handle)
		{
			this._handle = handle;
		}
		
		~Scalar ()
		{
			Dispose(false);
		}
		
		unsafe public long GetNumerator()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return NativeMethods.Scalar_GetNumerator(_handle);
		}
		public long Numerator
		{
			get{
				return this.GetNumerator();
			}
		}
	
		unsafe public long GetDenominator()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			return NativeMethods.Scalar_GetDenominator(_handle);
		}
		public long Denominator
		{
			get{
				return this.GetDenominator();
			}
		}
		
		unsafe public decimal GetDecimal()
		{
			if (_handle == null)
			{
				throw new ApplicationException("Object is null or already disposed.");
			}
			decimal divisor, dividend;
			// Reads both parts straight from the native calls rather than through the properties,
			// after a single handle check.
			long numerator = NativeMethods.Scalar_GetNumerator(_handle);
			long denominator = NativeMethods.Scalar_GetDenominator(_handle);
			dividend = new decimal(numerator);
			divisor = new decimal(denominator);
			// For numerator 5 and denominator 4 this gives 1.25; 1 over 3 is rounded to 28 decimal
			// places, and a zero denominator throws DivideByZeroException.
			return dividend / divisor;
		}
		public decimal Decimal
		{
			get{
				return this.GetDecimal();
			}
		}
		
		private unsafe void * _handle;
	
		#region IDisposable Support
		private void InternalDispose()
		{
			InternalRelease();
		}
		
		unsafe private void InternalRelease()
		{
			// The handle is released, then cleared, so a second Dispose or a
			// finalizer run does nothing.
			if( _handle!= null)
			{	
				NativeMethods.Scalar_Release(_handle);
				_handle = null;
			}
		}
		
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose (bool bIsDisposing)
		{
			// Both branches release the same way, so explicit disposal and finalization behave
			// alike.
			if (bIsDisposing)
			{
				InternalRelease();
			}
			else
			{
				InternalRelease();
			}
		}
		
		public void Dispose ()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}

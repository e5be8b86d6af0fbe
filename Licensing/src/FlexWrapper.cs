/// <summary>
/// Opaque handle to the native licensing wrapper. It is only ever used through a pointer.
/// </summary>
internal struct FlexWrapper
{
}

/// <summary>
/// What a native feature query returns. It is released with deleteitem after it is read.
/// </summary>
internal unsafe struct FeatureData
{
	// Whether the query went through
	public bool bSuccess;
	// Days left, metered value or a yes/no flag, as the query asks
	public int lValue;
	// Users, vendor string or user info, as the query asks
	public sbyte* sValue;
}

namespace common.util
{
	// Type of signal properties whose setter only raises PropertyChanged.
	public enum just_notify
	{
		complete,
	}
}

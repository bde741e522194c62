namespace Epic.OnlineServices.VRage
{
	/// <summary>The local player's ids with the online service, from signing in.</summary>
	internal class Users
	{
		public ProductUserId ProductUserId { get; internal set; }
		public string JwtToken { get; internal set; }
	}
}

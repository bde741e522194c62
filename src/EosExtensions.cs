using Epic.OnlineServices.Lobby;
using VRage.GameServices;

namespace Epic.OnlineServices.VRage
{
	internal static class EosExtensions
	{
		/// <summary>The short form of SetParameter: one attribute compared with one operator.</summary>
		public static Result SetParameter(this LobbySearch search, string key, ComparisonOp op, AttributeDataValue value)
		{
			var options = new LobbySearchSetParameterOptions
			{
				Parameter = new AttributeData { Key = key, Value = value },
				ComparisonOp = op
			};
			return search.SetParameter(ref options);
		}

		/// <summary>The game service's players sign in to the online service with their own accounts.</summary>
		public static ExternalAccountType GetServiceKind(this IMyGameService service) => ExternalAccountType.Epic;
	}
}

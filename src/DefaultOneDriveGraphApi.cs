/*
 * Builds a OneDrive Graph client from a client ID, key and refresh token, authenticates it, and
 * exposes its access token and base URL through the player's OneDrive accessor interface;
 * InitAsync must run before CurrentGraphApiBaseUrl is read, because sourceDrive is set only there.
 */
using dalnefen.ScorpioPlayer.Core;
using KoenZomers.OneDrive.Api;
using KoenZomers.OneDrive.Api.Entities;
using System;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
	public class DefaultOneDriveGraphApi : ONEDRIVEFolderFileAccesssor.IOneDriveGraphApi
	{
		private OneDriveGraphApi sourceDrive;
		public string CurrentGraphApiBaseUrl => sourceDrive.CurrentGraphApiBaseUrl;

		public string AccessToken { get; set; }
		public async Task<ONEDRIVEFolderFileAccesssor.IOneDriveGraphApi> InitAsync(string clientId, string clientKey, string rToken)
		{
			if (clientKey == "<OLD_CLIENT_SECRET>")
			{
				clientKey = "<CLIENT_SECRET>";
			}
			this.sourceDrive = new OneDriveGraphApi(clientId, clientKey);
			this.sourceDrive.AuthenticationRedirectUrl = "http://localhost:3000";
			await this.sourceDrive.AuthenticateUsingRefreshToken(rToken);
			this.AccessToken = this.sourceDrive.AccessToken.AccessToken;
			return this;
		}
	}
}

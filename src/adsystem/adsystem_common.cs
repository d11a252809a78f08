/*
 * Declares the shared contracts of the ad system. Enums name the modules, markets, commands, offer
 * types and invite results. Interfaces let the Communicator drive modules and notify listeners.
 */
using UnityEngine;
using System.Collections.Generic;

namespace adsystem
{
	public interface IPoints
	{
		bool OnPointsReceived(string name, int count, int type);
	}

    public enum EPointsTypes
    {
        POINTS_DEFAULT = 0,
        /// <summary>
        /// Implicitly 1, one above POINTS_DEFAULT.
        /// </summary>
        POINTS_PREMIUM
    }
    
    public enum EOfferTypes
    {
        OFFER_HALf_OF_GAME_COST = 1,
        OFFER_RESERVED = 2,
        OFFER_BUY_FOR_HALF_PRICE = 3,
        OFFER_SPECIAL_GAME = 4,
        OFFER_AMAZON_FULL_GAME_SALE = 5,
        OFFER_AMAZON_POINTS_FOR_FREE = 6,
        OFFER_AMAZON_CE_UPGRADE_FOR_FREE = 7
    }
    
    public enum EExecuteCallbacks
    {
        EXECUTE_CALLBACK_NONE = 0,
        EXECUTE_CALLBACK_ALL = -1
    }

	public enum ECommands
	{
		COMMAND_MAIN,
		COMMAND_ERROR,
		COMMAND_FACEBOOK_INVITE
	}

	/// <summary>
	/// Modules register under these values with Communicator.SetModule and pass null to detach;
	/// Advertisers uses MODULE_ADVERTISERS and Offers uses MODULE_OFFERS.
	/// </summary>
	public enum ECommunicatorModule
	{
		MODULE_DLC = 0,
		MODULE_OFFERS,
		MODULE_POINTS,
		MODULE_BANNERS,
		MODULE_OFFERWALLS,
		MODULE_INTERSTITIALS,
		MODULE_DORTAREX_INTERSTITIALS,
		MODULE_DORTAREX_OFFERWALL,
		MODULE_ADVERTISERS,
		MODULE_EVENTS,
		MODULE_SAVES
	}

	public enum EMarket
	{
		/// <summary>
		/// Explicitly 0, so a zero or unset market reads as undefined; the others follow as 1 to 5.
		/// </summary>
		MARKET_UNDEFINED = 0,
		MARKET_MAC,
		MARKET_GOOGLE,
		MARKET_APPLE,
		MARKET_WINDOWS_PHONE,
		MARKET_WINDOWS
	}

	/// <summary>
	/// STATUS_UNKNOWN_ERROR must stay 0: a status the server names but this client does not know reads as it.
	/// </summary>
	public enum EFacebookInviteStatus
	{
		STATUS_UNKNOWN_ERROR = 0,
		STATUS_OK,
		STATUS_ALREADY_INVITED,
		STATUS_SELF
	}

	public interface ICommunicator
	{
		void OnCommunicatorResponseReceived();
		void OnCommunicatorResponseReceiveFailed();
		void OnCommunicatorFacebookInviteResponseReceived(EFacebookInviteStatus status);
	}

	/// <summary>
	/// Modules implement this explicitly. Refresh receives a parsed JSON node. GetParameters may
	/// return null (Offers) or an empty dictionary (Advertisers), so callers must handle both.
	/// </summary>
	public interface ICommunicatorModule
	{
		void Start();
		void Release();
		void Refresh(SimpleJSON.JSONNode json);
		void SetLanguage(string lang);
		Dictionary<string, Dictionary<string, string>> GetParameters();
	}

	public interface IAdSystemNotification
	{
		void ApplicationNetworkStateChanged(bool hasInternetConnection);
		void ApplicationUpdate();
		void ApplicationLaunching();
		void ApplicationActivated();
		void ApplicationDeactivated();
		void ApplicationClosing();
	}

	/// <summary>
	/// Provider objects held by Advertisers. Release is called once per live provider. A null from
	/// GetParameters leaves that provider out of the collected parameters.
	/// </summary>
	public interface IAdvertisersService
	{
		void Release();
		Dictionary<string, string> GetParameters();
	}

	public interface IDortarexEventsHandler
	{
		Dictionary<int, int> GetEventsForDortarex();
		string GetStoreLocaleForDortarex();
		void ConsumeEventsForDortarex(Dictionary<int, int> events);
	}
}

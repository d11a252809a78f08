using UnityEngine;

namespace adsystem
{
	public interface IPoints
	{
		bool OnPointsReceived(string name, int count, int type);
	}

    public enum EPointsTypes
    {
        /// <summary>
        /// POINTS_PREMIUM is implicitly 1.
        /// </summary>
        POINTS_DEFAULT = 0,
        POINTS_PREMIUM
    }
    
    /// <summary>
    /// Values start at 1, because Offers treats type 0 as no offer.
    /// </summary>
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
}

/*
 * Turns offer fields from a server JSON response into listener notifications. Refresh reads the
 * current and the next offer and queues lambdas on the AdSystem instance instead of calling the
 * listener directly. Each lambda captures locals, so it reports the values of its own response.
 * lastOfferType carries the previous response's type, which lets an expiry be reported only when
 * an offer gives way to none.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace adsystem
{
    public interface IOffers
    {
        void OnOffersUpdate(int id, int type, int timeLeft, string data);
        void OnOffersUpdateNext(int type, int timeUntilStart);
        void OnOffersExpired();
    }

    /***********************************************************************************************************************
     * 
     * Offers module implementation. It's used to get advertiser's offers, which should be applyed depending on game state
     * 
     ***********************************************************************************************************************/

    public class Offers : ICommunicatorModule
    {
        private readonly Communicator communicator = null;
        private readonly IOffers listener = null;
        /// <summary>
        /// Offer type from the previous Refresh; 0 means no offer was active. It starts at 0, so a
        /// first response with no offer queues no expiry.
        /// </summary>
        private int lastOfferType = 0;
        
        public Offers(Communicator communicator, IOffers iOffers)
        {
            this.communicator = communicator;
            this.listener = iOffers;
            
            communicator.SetModule(ECommunicatorModule.MODULE_OFFERS, this);
        }

        void ICommunicatorModule.Start()
        {}

        void ICommunicatorModule.Release()
        {
            // Unattach communicator
            communicator.SetModule(ECommunicatorModule.MODULE_OFFERS, null);
        }

        void ICommunicatorModule.Refresh(SimpleJSON.JSONNode json)
        {
            try
            {
                int id = json["OfferUID"].AsInt;
                int type = json["OfferID"].AsInt;
                int time = json["OfferTime"].AsInt;
                int nextOfferType = json["NextOfferID"].AsInt;
                int nextOfferStart = json["NextOfferTime"].AsInt;
                string offerData = json["OfferData"].Value;
                
                // Example: responses with OfferID 5, then 0, then 0 queue OnOffersUpdate, then
                // OnOffersExpired, then nothing, because lastOfferType is 0 by the third response.
                if (type != 0)
                {
                    AdSystem.GetAdSystemInstance().AddCallback(() =>
                    {
                        listener.OnOffersUpdate(id, type, time, offerData);
                    });
                }
                else if (lastOfferType != 0)
                {
                    AdSystem.GetAdSystemInstance().AddCallback(() =>
                    {
                        listener.OnOffersExpired();
                    });
                }

                // Checked independently of the current offer, so one response can queue a
                // next-offer callback after an update or expiry callback.
                if (nextOfferType != 0)
                {
                    AdSystem.GetAdSystemInstance().AddCallback(() =>
                    {
                        listener.OnOffersUpdateNext(nextOfferType, nextOfferStart);
                    });
                }

                // Reached only if reading and queuing succeeded; when an exception is thrown,
                // lastOfferType keeps the previous value.
                lastOfferType = type;
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so a malformed response does not
                // propagate to the caller of Refresh.
                Debug.LogWarning("AdSystem: Offers: Exception occured while parsing response: "+e.Message);
            }
        }

        void ICommunicatorModule.SetLanguage(string lang)
        {}

        Dictionary<string, Dictionary<string, string>> ICommunicatorModule.GetParameters()
        {
            // Offers contributes no parameters and returns null, unlike the empty dictionary
            // Advertisers returns.
            return null;
        }
    }
}

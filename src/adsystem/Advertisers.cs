/*
 * Sets up up to two advertising providers, chosen by one Params object, and presents them to the
 * Communicator as a single module. The constructor passes the same Params to each provider's
 * Initialize and stores the results in a fixed array indexed by EProviders. It then registers
 * itself under MODULE_ADVERTISERS. Release frees each live provider and unregisters the module.
 * GetParameters collects each live provider's settings under its display name. Start, Refresh and
 * SetLanguage do nothing here.
 */
using UnityEngine;
using System.Collections.Generic;

namespace adsystem
{
    /***********************************************************************************************************************
     * 
     * Advertisers module implementation. It's used to get advertising campaigns from various providers, such as Flurry.
     * 
     ***********************************************************************************************************************/
  
    public class Advertisers : ICommunicatorModule
    {
        /// <summary>
        /// Must equal the number of EProviders members, because both the provider array and the
        /// names array in GetParameters are sized by it and indexed by the enum's int value.
        /// </summary>
        const int PROVIDERS_COUNT = 2;
        
        enum EProviders
        {
            FLURRY,
            DORTAREX
        }
        
        /// <summary>
        /// Both provider parameter interfaces are implemented explicitly, so Flurry and Dortarex
        /// each read only their own setting from the one shared object.
        /// </summary>
        public class Params : Dortarex.IParams, Flurry.IParams
        {
            public string flurryApiKey = null;
            public bool dortarexInit = false;
            
            public Params(){ }

            string Flurry.IParams.GetFlurryApiKey()
            {
                return flurryApiKey;
            }

            bool Dortarex.IParams.InitializeDortarex()
            {
                return dortarexInit;
            }
        };
        
        private readonly Params parameters = null;
        private readonly Communicator communicator = null;
        /// <summary>
        /// One slot per EProviders value; a slot holds null when that provider was not requested,
        /// could not be loaded, or has already been released.
        /// </summary>
        private readonly IAdvertisersService[] advertisersProviders = new IAdvertisersService[PROVIDERS_COUNT];
        
        public Advertisers(Communicator communicator, Params parameters)
		{
            this.parameters = parameters;
            this.communicator = communicator;

            // Flurry starts only when an API key is given, and Dortarex only when its flag is set.
            // If Initialize returns null, only a warning is logged. The slot stays null and is
            // skipped by Release and GetParameters.
            if (parameters.flurryApiKey != null)
            {
                advertisersProviders[(int)EProviders.FLURRY] = Flurry.Initialize(this.parameters);
                if (advertisersProviders[(int)EProviders.FLURRY] == null)
                {
                    Debug.LogWarning("AdSystem: Advertisers: System could not find library for Flurry provider.");
                }
            }
            if (parameters.dortarexInit)
            {
                advertisersProviders[(int)EProviders.DORTAREX] = Dortarex.Initialize(this.parameters);
                if (advertisersProviders[(int)EProviders.DORTAREX] == null)
                {
                    Debug.LogWarning("AdSystem: Advertisers: System could not find library for Dortarex provider.");
                }
            }
            
            // Hooks this instance into the communicator's module slot; Release clears the slot
            // again by passing null.
            communicator.SetModule(ECommunicatorModule.MODULE_ADVERTISERS, this);
		}

        void ICommunicatorModule.Start()
        {
        }

        void ICommunicatorModule.Release()
        {
            for (int i = 0; i < PROVIDERS_COUNT; i++)
            {
                if (advertisersProviders[i] != null)
                {
                    advertisersProviders[i].Release();
                    // Nulling each slot after releasing it means a second Release call skips that
                    // provider instead of releasing it twice.
                    advertisersProviders[i] = null;
                }
            }
                        
            // Unattach communicator
            communicator.SetModule(ECommunicatorModule.MODULE_ADVERTISERS, null);
        }

        void ICommunicatorModule.Refresh(SimpleJSON.JSONNode json)
        {
        }

        void ICommunicatorModule.SetLanguage(string lang)
        {}


        Dictionary<string, Dictionary<string, string>> ICommunicatorModule.GetParameters()
        {
            // Indexed like advertisersProviders: slot 0 (FLURRY) is "Flurry", slot 1 (DORTAREX) is
            // "Dortarex".
            string[] kProvidersNames = new string[PROVIDERS_COUNT]{"Flurry", "Dortarex"};

            Dictionary<string, Dictionary<string, string>> parameters =
                new Dictionary<string, Dictionary<string, string>>();

            for (int i = 0; i != PROVIDERS_COUNT; ++i)
                if (advertisersProviders[i] != null)
                {
                    Dictionary<string, string> providerParameters = advertisersProviders[i].GetParameters();

                    // A provider returning null adds no entry; with no live providers the result
                    // is an empty dictionary, not null.
                    if (providerParameters != null)
                        parameters.Add(kProvidersNames[i], providerParameters);
                }

            return parameters;
        }
    }
}

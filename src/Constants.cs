/*
 * Holds app-wide constants: the API base address chosen by the configured company, and the list of
 * move directions shown to the user.
 */
using System.Collections.Generic;
using Xamarin.Essentials;
using LordeTor.Models;
using LordeTor.Resources;

namespace LordeTor
{
    public class Constants
    {
        public static string BaseApiAddress
        {

            get
            {
                // A null value or any code other than these three falls through to default, which
                // returns the same address as "cz".
                switch (LordeTor.Helpers.Settings.BaseCompany)
                {
                    case "cz":
                        return "https://package.example/API/";
                    case "hu":
                        return "https://package.example/API-HU/";
                    case "test":
                        return "https://test.example/";

                    default:
                        break;
                }

                return "https://package.example/API/";
            }
        }

        public static List<MoveType> GetTypes()
        {
            // Ids 0 and 1 identify the directions; names come from AppResources in the culture set
            // at startup.
            return new List<MoveType> { new MoveType() { Id = 0, Name = AppResources.Mv_Outbound },
                                        new MoveType() { Id = 1, Name = AppResources.Mv_Inbound }};
        }
    }
}

/*
 * Moves the shared Setting.choke up or down by chokeStepSize, but only while autoChoke is on, and
 * skips any step that would leave it above chokeMaxSize or below chokeMinSize.
 */
using System.Collections.Concurrent;
using RALRENOR.Backend.Models;

namespace RALRENOR.Backend.Settings
{
    public  class ChokeSetter
    {


        public static void  increaseChoke()
        {
            if (Setting.autoChoke)
            {
                if((Setting.choke + Setting.chokeStepSize) > Setting.chokeMaxSize)
                    return;
                Setting.choke += Setting.chokeStepSize;
            }
           
        }

        public static void decreaseChoke()
        {
            if (Setting.autoChoke)
            {
                // With the defaults (choke 3000, minimum 3000, step 500), no decrease happens.
                if ((Setting.choke - Setting.chokeStepSize) < Setting.chokeMinSize)
                    return;
                Setting.choke -= Setting.chokeStepSize;
            }

        }

    }
}

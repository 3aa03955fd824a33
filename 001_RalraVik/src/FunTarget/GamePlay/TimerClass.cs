/*
 * Declares two plain data holders that have public fields and no behavior.
 */
using UnityEngine;

namespace FunTarget.GamePlay
{
    public class TimerClass
    {
        public int result;
    }

    public class Take_Bet
    {
        public string playerId;
        public int winpoint;
    }

}

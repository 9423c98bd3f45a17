// Stand-in for the TopDownEngine and Feedbacks Unity assets, which no registry serves: only the
// members that src/ uses, each printing what it did.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MoreMountains.Feedbacks
{
    public class MMFeedbacks : MonoBehaviour
    {
        public void PlayFeedbacks() => Engine.Print("feedbacks " + gameObject.name + " played");
    }
}

namespace MoreMountains.TopDownEngine
{
    public class Character : MonoBehaviour
    {
    }

    public class LevelManager : MonoBehaviour
    {
        public List<Character> Players = new List<Character>();
    }

    public class CharacterSwap : MonoBehaviour
    {
        public void ResetCharacterSwap() => Engine.Print("character " + gameObject.name + " reset");
    }

    /// <summary>Swaps among the scene's CharacterSwap components, gathered at Start.</summary>
    public class CharacterSwapManager : MonoBehaviour
    {
        public List<CharacterSwap> _characterSwapList = new List<CharacterSwap>();
        private int myCurrent;

        void Start()
        {
            _characterSwapList = Engine.Components.OfType<CharacterSwap>().ToList();
        }

        /// <summary>Makes the next character of the list the current one.</summary>
        public void SwapCharacter()
        {
            myCurrent = (myCurrent + 1) % _characterSwapList.Count;
            Engine.Print("swapped to character " + _characterSwapList[myCurrent].gameObject.name);
        }
    }
}

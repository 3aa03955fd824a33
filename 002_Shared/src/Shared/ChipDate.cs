/*
 * A ScriptableObject asset holds a list of chip placements, each pairing a denomination, one of
 * three spots, a world target position and a spawn number.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Shared
{
    [CreateAssetMenu]
    public class BetSpots : ScriptableObject
    {
        public List<ChipDate> chipDetails;
        
        public void AddData(ChipDate data)
        {
            chipDetails.Add(data);
        }
        
        /// <summary>
        /// Returns the asset's own list, so changes made by callers alter the stored data.
        /// </summary>
        public List<ChipDate> GetData()
        {
            return chipDetails;
        }
    }
    
    [System.Serializable]
    public class ChipDate
    {
        public Vector3 target;
        public Chip chip;
        public Spot spot;
        public int spawnNo;
    }
    
    /// <summary>
    /// Each value equals its denomination, so casting to int gives the amount; Chip500 becomes 500.
    /// </summary>
    public enum Chip 
    {
        Chip10 = 10,
        Chip20 = 20,
        Chip25 = 25,
        Chip50 = 50,
        Chip100 = 100,
        Chip200 = 200,
        Chip500 = 500,
        Chip1000 = 1000,
        Chip2000 = 2000,
        Chip5000 = 5000,
        Chip10000 = 10000
    }

    public enum Spot 
    {
        left = 0,
        middle = 1,
        right = 2,
    }
}

/*
 * Syncs a material's named color, starting from the material's current color.
 */
using UnityEngine;

namespace TelneMex
{
    public class NetworkColorProperty : NetworkProperty<Color>
    {
        public NetworkColorProperty(Material m, string n) : 
            base(v => { m.SetColor(n, v); }, m.GetColor(n))
        {
        }
    }
}

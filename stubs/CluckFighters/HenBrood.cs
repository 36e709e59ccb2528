// Stand-in for the other plugin that Compat.cs patches (not that plugin): a hen that turns into a fighter.
using UnityEngine;

namespace CluckFighters.Gameplay
{
    public class HenBrood : MonoBehaviour
    {
        public GameObject m_fighterPrefab;

        // The fighter takes the hen's place, tamed and at the hen's level.
        public void Turn()
        {
            Character hen = GetComponent<Character>();
            Character fighter = Instantiate(m_fighterPrefab, transform.position, transform.rotation).GetComponent<Character>();
            fighter.SetTamed(true);
            fighter.SetLevel(hen.GetLevel());
            hen.m_nview.Destroy();
        }
    }
}

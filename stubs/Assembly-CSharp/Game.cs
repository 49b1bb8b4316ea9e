// Stand-in for the game's own classes (Assembly-CSharp.dll, global namespace), which no package
// registry serves: plain fields that the host sets, only those the plugin reads.
using UnityEngine;

/// <summary>
/// Game state kept as plain public fields with no logic of its own; Body.GetItem only indexes
/// slots, so a slot out of range throws.
/// </summary>
public class Body : MonoBehaviour
{
    public int charType;
    public bool alive, conscious, sleeping, hasPulmonaryEmbolism;
    public Rigidbody2D rb;
    public float brainHealth, consciousness, bloodVolume, bloodOxygen, bloodPressure, heartRate, fibrillationProgress;
    public float shock, painShock, internalBleeding, hemothorax, septicShock, strokeAmount, totalBleedSpeed;
    public float sicknessAmount, radiationSickness, venomCurrent, barotrauma, temperature, hearingLoss;
    public float hunger, thirst, energy, stamina, totalHappiness, happiness, traumaAmount;
    public Limb[] limbs;
    public Item[] slots;
    public int handSlot;

    public Item GetItem(int slot) { return slots[slot]; }
}

public class Limb : MonoBehaviour
{
    public bool dismembered, broken, dislocated, infected;
    public float skinHealth, muscleHealth, bleedAmount, pain, infectionAmount;
    public int shrapnel;
}

public class Item : MonoBehaviour
{
    public string id;
}

public class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;
    public Body body;
}

public class PauseHandler : MonoBehaviour
{
    public static bool paused;
}

public class WorldGeneration : MonoBehaviour
{
    public static WorldGeneration world;
    public int biomeDepth, amountOfLayers, endlessLoops;
    public string[] biomeTitles;
}

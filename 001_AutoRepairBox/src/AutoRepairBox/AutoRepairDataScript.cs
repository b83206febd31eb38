/*
 * Holds one station's repair state: next run time, queue of damaged block positions, cube radius
 * and check interval.
 */
using System.Collections.Generic;
using UnityEngine;

public class AutoRepairData
{
    public float repairTimer = 0f;
    public Queue<Vector3i> RepairQueue = new Queue<Vector3i>();
    public int RepairRadius = 20;
    public float RepairIntervalSeconds = 2.0f; // Intervalle de vérification en secondes
}

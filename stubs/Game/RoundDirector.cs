/*
 * Stand-in for the director of a level's round: how many extraction points the level has and how
 * many are done; ExtractionCompleted counts one more done.
 */
using UnityEngine;

public class RoundDirector : MonoBehaviour
{
    int extractionPoints;
    int extractionPointsCompleted;

    public void ExtractionCompleted()
    {
        extractionPointsCompleted++;
    }
}

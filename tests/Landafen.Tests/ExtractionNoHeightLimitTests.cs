/*
 * Extraction No Height Limit: extraction zones raised once when an extraction point starts.
 */
using Landafen.ExtractionNoHeightLimit;
using UnityEngine;
using Xunit;

namespace Landafen.Tests;

/// <summary>
/// Shares the sequential "Plugin" fixture because these tests change global config.
/// </summary>
[Collection("Plugin")]
public class ExtractionNoHeightLimitTests
{
    /// <summary>
    /// Box bounds run from y minus half the height to y plus half the height.
    /// </summary>
    static BoxCollider Box(Transform parent, float y, float height = 2f)
    {
        var go = new GameObject("Box");
        go.transform.SetParent(parent);
        go.transform.position = new Vector3(0, y, 0);
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(2, height, 2);
        return box;
    }

    static GameObject Volume(bool extraction)
    {
        var go = new GameObject("Volume");
        go.AddComponent<RoomVolume>().Extraction = extraction;
        return go;
    }

    /// <summary>
    /// A frame after the extraction point is created it has started, which raises the zones; the
    /// point is then removed.
    /// </summary>
    static void Start()
    {
        var point = new GameObject("Extraction").AddComponent<ExtractionPoint>();
        StandIn.Engine.Frame();
        Clean(point.gameObject);
    }

    static void Clean(params GameObject[] made)
    {
        foreach (var go in made) Object.Destroy(go);
        StandIn.Engine.Frame();
    }

    [Fact]
    public void RaisesEachExtractionBoxOnceUpToTheCeiling()
    {
        Plugin.LogChanges.Value = true;
        var volume = Volume(true);
        var box = Box(volume.transform, 1f); // from 0 to 2
        // A box under a volume that isn't an extraction volume stays 2 m tall.
        var other = Box(Volume(false).transform, 1f);
        var world = new GameObject("World");
        Box(world.transform, 10.55f, 1f); // ceiling from 10.05
        // Objects with PhysGrabObject, PlayerAvatar or Rigidbody components at 5 to 7 m don't stop
        // the raise, which reaches up to the world box above them.
        Box(world.transform, 5f).gameObject.AddComponent<PhysGrabObject>();
        Box(world.transform, 6f).gameObject.AddComponent<PlayerAvatar>();
        Box(world.transform, 7f).gameObject.AddComponent<Rigidbody>();
        Start();

        Assert.Equal(0f, box.bounds.min.y, 3);
        // The box stops 0.05 m under the ceiling at 10.05, so it grows from 2 to 10, which is the
        // 8.0 m in the log.
        Assert.Equal(10f, box.bounds.max.y, 3);
        Assert.Equal(2f, other.size.y);
        Assert.True(PluginFixture.Log.Has("Raised extraction zone 'Box' by 8.0 m."));

        // A second start leaves the already-raised box alone.
        Start();
        Assert.Equal(10f, box.bounds.max.y, 3);
        Clean(volume, other.transform.parent.gameObject, world);
        Plugin.LogChanges.Value = false;
    }

    [Fact]
    public void WithoutACeilingGrowsByMaxExtraHeightInWorldMeters()
    {
        var volume = Volume(true);
        // With the volume's y scale at 2, the box's local height of 2 spans 0 to 4 in the world.
        // It grows by 30 world meters to 34.
        volume.transform.localScale = new Vector3(1, 2, 1);
        var scaled = Box(volume.transform, 2f); // from 0 to 4
        Start();
        Assert.Equal(34f, scaled.bounds.max.y, 3);
        Assert.Equal(0f, scaled.bounds.min.y, 3);
        Clean(volume);

        // With StopAtCeiling off, the roof spanning 3 to 5 is ignored and the box grows from 2 to
        // 32.
        Plugin.StopAtCeiling.Value = false;
        volume = Volume(true);
        var box = Box(volume.transform, 1f);
        var roof = Box(null, 4f);
        Start();
        Assert.Equal(32f, box.bounds.max.y, 3);
        Clean(volume, roof.gameObject);
        Plugin.StopAtCeiling.Value = true;
    }

    [Fact]
    public void LeavesBoxesWithNoRoomOrFlatScaleOrWhenDisabled()
    {
        var volume = Volume(true);
        var box = Box(volume.transform, 1f);
        // With no room above the box, its size stays the same, but the marker is still added, so
        // the box counts as done.
        var roof = Box(null, 2.555f, 1f); // 0.005 m above the ray's start
        var flat = Box(volume.transform, 20f);
        // A zero y scale leaves the box unchanged.
        flat.transform.localScale = new Vector3(1, 0, 1);
        Start();
        Assert.Equal(2f, box.size.y);
        Assert.NotNull(box.GetComponent<StretchedMarker>());
        Assert.Equal(2f, flat.size.y);
        Clean(volume, roof.gameObject);

        // Disabled: no size change and no marker.
        Plugin.Enabled.Value = false;
        volume = Volume(true);
        box = Box(volume.transform, 1f);
        Start();
        Assert.Equal(2f, box.size.y);
        Assert.Null(box.GetComponent<StretchedMarker>());
        Clean(volume);
        Plugin.Enabled.Value = true;
    }
}

/*
 * Tests for the visual distractors: shape images picked from the loaded shape sets, Perlin-noise
 * patches with or without tuning, and the pipe-separated line each one writes to a spawn log. Each
 * distractor is built on a new GameObject, initialized with a number and a subtype, and then given
 * features through SetFeatures before anything is read or logged.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Vision;
using Xunit;

public class DistractorTests
{
    /// <summary>
    /// The shape sets are loaded before every test, because NewShape picks its sprite from them.
    /// </summary>
    public DistractorTests() => ShapeAssetManager.LoadShapes();

    /// <summary>
    /// The shape component gets its child image and child transform as field values when it is
    /// added, then is initialized with the number 7, which later shows up in its log line.
    /// </summary>
    private static ShapeDistractor NewShape(DistractorType subtype)
    {
        var shapeObject = new GameObject("Shape Distractor");
        var child = new GameObject("Shape");
        child.transform.SetParent(shapeObject.transform);
        child.AddComponent<Image>().material = new Material();
        var shape = shapeObject.AddComponent<ShapeDistractor>(new { childImage = child.GetComponent<Image>(), childTransform = (RectTransform)child.transform });
        shape.Initialize(7, subtype);
        return shape;
    }

    /// <summary>
    /// The noise patch draws on its own Image, so the material is set before the component is
    /// added.
    /// </summary>
    private static PerlinNoiseTunedDistractor NewNoise(DistractorType subtype)
    {
        var noiseObject = new GameObject("Noise Distractor");
        noiseObject.AddComponent<Image>().material = new Material();
        var noise = noiseObject.AddComponent<PerlinNoiseTunedDistractor>();
        noise.Initialize(3, subtype);
        return noise;
    }

    [Fact]
    public void ShapeIdsFallInTheirSetAndContrastReadsBackPositive()
    {
        // Two placeholder shapes in each of A, B and C: A is 0-1, B is 2-3, all is 0-5.
        var ids = Enumerable.Range(0, 40).Select(_ => (a: NewShape(DistractorType.Shape_A), b: NewShape(DistractorType.Shape_B), all: NewShape(DistractorType.Shape_All))).ToArray();
        Assert.All(ids, s => Assert.StartsWith("A", s.a.Image.sprite.name));
        Assert.All(ids, s => Assert.StartsWith("B", s.b.Image.sprite.name));
        Assert.Contains(ids, s => s.all.Image.sprite.name.StartsWith("C"));
        // The sprite's rect is exactly 100 pixels narrower than its texture.
        Assert.Equal(100, ids[0].a.Image.sprite.texture.width - (int)ids[0].a.Image.sprite.rect.width);

        var shapes = ids.Select(s => s.all).ToArray();
        foreach (var shape in shapes)
            shape.SetFeatures(0f, 0.4f, 0f, 0f, 0f);
        // Contrast reads back as the requested 0.4 on every shape, yet across 40 shapes the
        // material's _Contrast value takes both signs.
        Assert.All(shapes, s => Assert.Equal(0.4f, s.Contrast));
        Assert.Contains(shapes, s => s.Image.material.GetFloat("_Contrast") < 0f);
        Assert.Contains(shapes, s => s.Image.material.GetFloat("_Contrast") > 0f);
    }

    [Fact]
    public void PlainNoiseIgnoresTheRequestedSpatialFrequencyAndTuningNoiseKeepsIt()
    {
        var plain = NewNoise(DistractorType.Noise);
        var tuned = NewNoise(DistractorType.Noise_Tuning);
        plain.SetFeatures(0f, 0.5f, 0f, 0f, 8f);
        tuned.SetFeatures(0f, 0.5f, 0f, 0f, 8f);

        // The plain noise keeps 3 and ignores the requested 8, while the tuning noise takes 8.
        Assert.Equal(3f, plain.SpatialFrequency);
        Assert.Equal(8f, tuned.SpatialFrequency);
        Assert.Equal((0.5f, 100f), (tuned.Contrast, tuned.Image.sprite.rect.width));
        // A shape subtype handed to a noise distractor is rejected during Initialize.
        Assert.Throws<ArgumentException>(() => NewNoise(DistractorType.Shape_A));
    }

    [Fact]
    public void SpawnsAreLoggedInColumnOrder()
    {
        TestData.UseNewFolder();
        var log = new SpawnLog("Spawns");
        var noise = NewNoise(DistractorType.Noise_Tuning);
        noise.RectTransform.position = new Vector3(12f, 34f, 0f);
        noise.SetFeatures(0f, 0.25f, 0f, 0f, 6f);
        noise.LogSpawn(log, 2, 5);
        var shape = NewShape(DistractorType.Shape_B);
        shape.SetFeatures(0f, 0.5f, 0f, 0f, 0f);
        shape.LogSpawn(log, 2, 6);

        string[] lines = File.ReadAllLines(log.FilePath);
        // The fields are type, the initialized number 3, the two LogSpawn arguments, x 12 and y
        // 34, spatial frequency 6, and contrast 0.25. The first line of the file comes before the
        // entries.
        Assert.Equal("Noise|3|2|5|12|34|6|0.25", lines[1]);
        string[] shapeLine = lines[2].Split('|');
        Assert.Equal(new[] { "Shape", "7", "2", "6", "0", "0", "0.5" }, shapeLine[..7]);
        // Orientation is written with invariant culture, so the decimal separator does not depend
        // on the machine's locale.
        Assert.Equal(shape.Orientation.ToString(System.Globalization.CultureInfo.InvariantCulture), shapeLine[7]);
        Assert.Contains(shapeLine[8], new[] { "True", "False" });
        Assert.InRange(int.Parse(shapeLine[9]), 2, 3);
    }
}

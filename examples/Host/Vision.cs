/*
 * Builds noise and shape distractors on bare GameObjects, sets their features, logs each spawn to
 * one SpawnLog and prints the resulting properties. It then shows a noise distractor rejecting a
 * shape subtype, and prints the log file. Shapes are loaded first, before any distractor exists.
 * StageJob prints the display attributes of PodInitializationStageInfo through reflection, along
 * with its properties and its answers for a fresh runtime context.
 */
using System;
using System.IO;
using System.Reflection;
using BGC.Parameters;
using BGC.Scripting;
using Stimuli.Pod;
using UnityEngine;
using UnityEngine.UI;
using Vision;

public static partial class Program
{
    private static void DistractorsJob()
    {
        ShapeAssetManager.LoadShapes();
        var log = new SpawnLog("SpawnLog");
        var material = new Material { name = "Distractor Material" };
        // Shared by both loops: Initialize takes id before the increment and LogSpawn the value
        // after it. For example, the first noise distractor has Id 0 and logs 1, and ids run 0 to
        // 6.
        int id = 0;

        // Four noise cases: each of the two subtypes at requested spatial frequencies 2 and 8. The
        // printed SpatialFrequency shows the value the distractor actually kept.
        foreach (var (subtype, spatialFrequency) in new[] { (DistractorType.Noise, 2f), (DistractorType.Noise, 8f), (DistractorType.Noise_Tuning, 2f), (DistractorType.Noise_Tuning, 8f) })
        {
            var noiseObject = new GameObject("Noise Distractor");
            noiseObject.AddComponent<Image>().material = material;
            var noise = noiseObject.AddComponent<PerlinNoiseTunedDistractor>();
            noise.RectTransform.position = new Vector3(100f * id, 50f, 0f);
            noise.Initialize(id++, subtype);
            noise.SetFeatures(0f, 0.4f, 0f, 0f, spatialFrequency);
            noise.LogSpawn(log, 1, id);
            Console.WriteLine($"{noise.DistractorType} #{noise.Id} asked {spatialFrequency}: spatial frequency {noise.SpatialFrequency}, " +
                $"contrast {noise.Contrast}, sprite {noise.Image.sprite.rect.width}x{noise.Image.sprite.rect.height}");
        }

        foreach (var subtype in new[] { DistractorType.Shape_All, DistractorType.Shape_A, DistractorType.Shape_B })
        {
            // A shape distractor draws through a child Image, which the anonymous object passes in
            // as childImage and childTransform.
            var shapeObject = new GameObject("Shape Distractor");
            var child = new GameObject("Shape");
            child.transform.SetParent(shapeObject.transform);
            child.AddComponent<Image>().material = material;
            var shape = shapeObject.AddComponent<ShapeDistractor>(new { childImage = child.GetComponent<Image>(), childTransform = (RectTransform)child.transform });
            shape.RectTransform.position = new Vector3(100f * id, 150f, 0f);
            shape.Initialize(id++, subtype);
            shape.SetFeatures(0f, 0.6f, 0f, 0f, 0f);
            shape.LogSpawn(log, 1, id);
            Console.WriteLine($"{shape.DistractorType} #{shape.Id}: sprite {shape.Image.sprite.name}, contrast {shape.Contrast} " +
                $"(material {shape.Image.material.GetFloat(ShapeDistractor.MaterialKeys.Contrast)}), orientation {shape.Orientation:F3}, rotation {child.transform.localRotation}");
        }

        // After both loops id is 7. A noise distractor initialized with Shape_A is expected to
        // throw ArgumentException, the only exception type caught here.
        try
        {
            var wrong = new GameObject("Noise Distractor");
            wrong.AddComponent<Image>();
            wrong.AddComponent<PerlinNoiseTunedDistractor>().Initialize(id, DistractorType.Shape_A);
        }
        catch (ArgumentException e)
        {
            Console.WriteLine($"Noise distractor given Shape_A: {e.GetType().Name}: {e.Message}");
        }

        Console.WriteLine($"== {log.FilePath}");
        Console.WriteLine(File.ReadAllText(log.FilePath));
    }

    private static void StageJob()
    {
        var stage = new PodInitializationStageInfo();
        Console.WriteLine($"Title: {typeof(PodInitializationStageInfo).GetCustomAttribute<PropertyChoiceTitleAttribute>().title}");
        Console.WriteLine($"Description: {typeof(PodInitializationStageInfo).GetCustomAttribute<PropertyChoiceInfoAttribute>().info}");
        Console.WriteLine($"DisplayStageTypeText: {stage.DisplayStageTypeText}, DisplayText: {stage.DisplayText}, DisplayName: {stage.DisplayName}");
        Console.WriteLine($"RequirePod: {stage.RequirePod}");
        Console.WriteLine($"CurrentValuesValid(): {stage.CurrentValuesValid()}");
        // A new, empty GlobalRuntimeContext is passed, so the printed result reflects the stage's
        // defaults.
        Console.WriteLine($"GetShouldRun(...): {stage.GetShouldRun(new GlobalRuntimeContext())}");
    }
}

/*
 * Checks rules that Steam avatar conversion and the serializable dictionaries must keep. The
 * dictionary tests write the private saved key and value arrays through reflection. They then call
 * the deserialize hook, as Unity would after loading, and check the live contents. Array-valued
 * dictionaries must round-trip through their storage wrapper as the same array instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Steamworks.Data;
using Xunit;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void AvatarsTurnIntoTexturesBottomRowFirst()
    {
        // Steam's top row is red, its bottom row blue.
        var image = new Image { Width = 1, Height = 2, Data = new byte[] { 255, 0, 0, 255, 0, 0, 255, 255 } };
        // Both converters must agree, so each one is run on the same two-pixel image.
        foreach (Func<Image, UnityEngine.Texture2D> convert in new Func<Image, UnityEngine.Texture2D>[]
            { GameNetworkManager.GetTextureFromImage, SteamProfilePictures.GetTextureFromImage })
        {
            UnityEngine.Texture2D texture = convert(image);
            // Texture y counts from the bottom, so Steam's first row (red) lands at y = 1 and its
            // second row (blue) at y = 0.
            Assert.Equal(new UnityEngine.Color(1f, 0f, 0f, 1f), texture.GetPixel(0, 1));
            Assert.Equal(new UnityEngine.Color(0f, 0f, 1f, 1f), texture.GetPixel(0, 0));
        }
    }

    static void Saved<TValue, TStorage>(SerializableDictionaryBase<string, TValue, TStorage> dictionary, string[] keys, TStorage[] values)
    {
        // The fields are looked up on the generic base type because GetField does not return
        // private fields declared on a base class.
        Type type = typeof(SerializableDictionaryBase<string, TValue, TStorage>);
        type.GetField("m_keys", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(dictionary, keys);
        type.GetField("m_values", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(dictionary, values);
    }

    [Fact]
    public void DictionaryLoadsOnlyMatchingArraysAndKeepsTheLastOfAKey()
    {
        var dictionary = new StringStringDictionary();
        Saved(dictionary, new[] { "a", "a" }, new[] { "1", "2" });
        dictionary.OnAfterDeserialize();
        Assert.Equal(new Dictionary<string, string> { ["a"] = "2" }, dictionary);

        // A key array and value array of different lengths, or a null key array, leave the
        // dictionary as it was, still holding a = 2.
        Saved(dictionary, new[] { "b" }, new string[0]);
        dictionary.OnAfterDeserialize();
        Saved(dictionary, null, new[] { "3" });
        dictionary.OnAfterDeserialize();
        Assert.Equal(new Dictionary<string, string> { ["a"] = "2" }, dictionary);

        dictionary["b"] = "4";
        // CopyFrom replaces the contents rather than merging, so both a = 2 and b = 4 are gone.
        dictionary.CopyFrom(new Dictionary<string, string> { ["b"] = "5" });
        Assert.Equal(new Dictionary<string, string> { ["b"] = "5" }, dictionary);
    }

    [Fact]
    public void ArrayValuesAreSavedInTheirStorage()
    {
        var colours = new[] { new UnityEngine.Color(1f, 0f, 0f, 1f) };
        var saved = new StringColorArrayDictionary { ["red"] = colours };
        saved.OnBeforeSerialize();
        FieldInfo values = typeof(SerializableDictionaryBase<string, UnityEngine.Color[], ColorArrayStorage>)
            .GetField("m_values", BindingFlags.Instance | BindingFlags.NonPublic);
        var storage = (ColorArrayStorage[])values.GetValue(saved);
        Assert.Same(colours, Assert.Single(storage).data);

        var loaded = new StringColorArrayDictionary();
        Saved(loaded, new[] { "red" }, storage);
        loaded.OnAfterDeserialize();
        Assert.Same(colours, loaded["red"]);
    }
}

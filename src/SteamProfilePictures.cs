using UnityEngine;
using TMPro;
using Steamworks.Data;
using Steamworks;
using UnityEngine.UI;

public class SteamProfilePictures : MonoBehaviour
{

    public RawImage profilePicture;
    public TMP_Text playerName;

    private async void Start()
    {
        // Without a running Steam client, the name and picture keep their scene values.
        if (!SteamClient.IsValid) return;

        playerName.text = SteamClient.Name;

        //Fetch the PfP of the player from Steam.
        Image? img = await SteamFriends.GetLargeAvatarAsync(SteamClient.SteamId);

        //Texture2D is Unity's Result.
        profilePicture.texture = GetTextureFromImage(img.Value);
    }

    //This turns Steam a profile picture image into a Unity Usable Texture2D.
    public static Texture2D GetTextureFromImage(Image image)
    {
        // Same conversion as GameNetworkManager.GetTextureFromImage: bytes 0–255 become floats 0–1
        // and rows are flipped.
        Texture2D texture = new Texture2D((int)image.Width, (int)image.Height);

        //Go Pixel by Pixel
        //Due to pixel color range difference we have to iterate through each pixel and convert over
        //e.g. Steam uses 255/255 and Unity uses 1f/1f by default for r/g/b/a
        for (int x = 0; x < image.Width; x++)
        {
            for (int y = 0; y < image.Height; y++)
            {
                //Single Pixel conversion
                var p = image.GetPixel(x, y);

                //Apply Changes...
                texture.SetPixel(x, (int)image.Height - 1 - y, new UnityEngine.Color(p.r / 255.0f, p.g / 255.0f, p.b / 255.0f, p.a / 255.0f));
            }
        }

        // Apply uploads the pixels to the GPU; without it the texture stays blank.
        texture.Apply();
        return texture;
    }

}

using System.Collections.Concurrent;
using System.Security.Cryptography;
using ImmersiveMusic.Core;
using ImmersiveMusic.Lyrics;
using ImmersiveMusic.Peak;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ImmersiveMusic.Peak
{
}

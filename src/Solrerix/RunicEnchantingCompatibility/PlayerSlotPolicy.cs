/*
 * Checks the ExtraSlots assembly file's hash and binds its GetSlotInGrid(Vector2i) method;
 * Ordinary reports whether that method returns null for a grid cell.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;

namespace Solrerix.RunicEnchantingCompatibility {
internal sealed class PlayerSlotPolicy {
  internal const string Id = "shudnal.ExtraSlots";
  internal const string Hash = "B9A7FF9900F06BBAE33EAAC88F322C65ADC55CB6EB64DC6A556F44D0E9ABDBD1";
  private readonly MethodInfo slot;

  internal PlayerSlotPolicy(Assembly assembly) {
    // The whole file is hashed and compared before any reflection; a mismatch throws
    // NotSupportedException.
    using (var file = File.OpenRead(assembly.Location)) using (var sha = SHA256.Create()) if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "") != Hash) throw new NotSupportedException("Unreviewed ExtraSlots inventory layout.");
    slot = assembly.GetType("ExtraSlots.Slots", true).GetMethod("GetSlotInGrid", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Vector2i) }, null) ?? throw new MissingMethodException("ExtraSlots grid contract changed.");
  }
  /// <summary>
  /// True only when GetSlotInGrid returns null for (x, y); any non-null result makes the cell not
  /// ordinary.
  /// </summary>
  internal bool Ordinary(int x, int y) => slot.Invoke(null, new object[] { new Vector2i(x, y) }) == null;
}
}

// Stand-in for LethalLib, the modding library: network prefabs and shop items. The items registered
// here are added to the terminal's store when the terminal wakes.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        // An inactive prefab with a NetworkObject, kept across scenes.
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.hideFlags = HideFlags.HideAndDontSave;
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static class Items
    {
        internal static readonly List<Item> ShopItems = new List<Item>();

        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1, TerminalNode buyNode2, TerminalNode itemInfo, int price)
        {
            shopItem.creditsWorth = price;
            ShopItems.Add(shopItem);
            foreach (Terminal terminal in Object.FindObjectsOfType<Terminal>()) terminal.Stock(shopItem, itemInfo);
        }

        internal static void StockAll(Terminal terminal)
        {
            foreach (Item item in ShopItems) terminal.Stock(item, null);
        }
    }
}

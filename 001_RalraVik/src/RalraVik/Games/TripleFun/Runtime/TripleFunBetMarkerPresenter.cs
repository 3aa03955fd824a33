/*
 * Shows and hides stake labels on the single, double and triple bet boards. Bet indexes below 1000
 * are single numbers and 1000 to 1999 are double numbers offset by 1000. From 2000 upward they are
 * triple numbers, and only the hundred-block starting at 2000 plus the selected hundreds is on
 * screen. A shown label gets a coloured sprite behind it, is nudged down, and its printed board
 * number is raised and shrunk; hiding restores positions and scales cached on first use. Show
 * records each marker by bet index so that Hide and Clear can undo it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RalraVik.Games.TripleFun.Runtime
{
    internal sealed class TripleFunBetMarkerPresenter
    {
        private readonly Sprite blueBackground;
        private readonly Sprite redBackground;
        /// <summary>
        /// Looks up board roots and number texts by name. It defaults to GameObject.Find, which
        /// only returns active objects.
        /// </summary>
        private readonly Func<string, GameObject> findObject;
        /// <summary>
        /// Triple entries stay in this dictionary after RefreshTripleRange hides them, and the next
        /// Show for that index overwrites them.
        /// </summary>
        private readonly Dictionary<int, GameObject> markers = new Dictionary<int, GameObject>();
        /// <summary>
        /// Caches one background renderer per marker transform, so each background is looked up or
        /// created only once.
        /// </summary>
        private readonly Dictionary<Transform, SpriteRenderer> backgrounds = new Dictionary<Transform, SpriteRenderer>();
        /// <summary>
        /// These three dictionaries capture the layout from the first time a transform is touched,
        /// so offsets are applied relative to it instead of piling up.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> authoredMarkerPositions = new Dictionary<Transform, Vector3>();
        private readonly Dictionary<Transform, Vector3> authoredNumberPositions = new Dictionary<Transform, Vector3>();
        private readonly Dictionary<Transform, Vector3> authoredNumberScales = new Dictionary<Transform, Vector3>();

        public TripleFunBetMarkerPresenter(Sprite blueBackground, Sprite redBackground, Func<string, GameObject> findObject)
        {
            this.blueBackground = blueBackground;
            this.redBackground = redBackground;
            this.findObject = findObject ?? GameObject.Find;
        }

        /// <summary>
        /// Formats with at most two decimals: 12.5 shows "12.5", 10 shows "10" and 3.456 shows
        /// "3.46". Does nothing if no marker is found, either by explicit name or inside the cell.
        /// </summary>
        public void Show(int betIndex, double amount)
        {
            Transform boardRoot = GetBoardRoot(betIndex);
            string cellName = GetCellName(betIndex);
            // A cell can be named with or without zero padding, for example DoubleBoard_05 or
            // DoubleBoard_5 for index 1005.
            GameObject cell = FindInHierarchy(boardRoot, cellName) ?? FindInHierarchy(boardRoot, GetFallbackCellName(betIndex));
            Transform marker = FindMarkerForIndex(betIndex, cell != null ? cell.transform : null, boardRoot);
            if (marker == null)
            {
                return;
            }

            marker.gameObject.SetActive(true);
            markers[betIndex] = marker.gameObject;
            SetBackground(marker, betIndex, true);
            SetText(marker.gameObject, amount.ToString("0.##"));
        }

        public void Hide(int betIndex)
        {
            GameObject marker;
            if (!markers.TryGetValue(betIndex, out marker))
            {
                return;
            }

            Hide(marker, betIndex);
            markers.Remove(betIndex);
        }

        public void Clear()
        {
            foreach (KeyValuePair<int, GameObject> marker in markers)
            {
                Hide(marker.Value, marker.Key);
            }

            markers.Clear();
        }

        /// <summary>
        /// Shows every positive single and double bet, plus the triples inside the selected block.
        /// With a selected value of 300, 2347 is shown and 2047 is not.
        /// </summary>
        public void RefreshAll(IReadOnlyDictionary<int, double> bets, int selectedTripleHundreds)
        {
            foreach (KeyValuePair<int, double> bet in bets)
            {
                if (bet.Value <= 0)
                {
                    continue;
                }

                if (bet.Key < 2000 || (bet.Key >= 2000 + selectedTripleHundreds && bet.Key < 2100 + selectedTripleHundreds))
                {
                    Show(bet.Key, bet.Value);
                }
            }

            // Runs after the loop so that triple markers left from another block are hidden and
            // every cell in the current block ends up set.
            RefreshTripleRange(selectedTripleHundreds, bets);
        }

        /// <summary>
        /// Reapplies layering, colour and offsets only to tracked markers that still have a
        /// positive bet.
        /// </summary>
        public void RefreshRenderOrders(IReadOnlyDictionary<int, double> bets)
        {
            foreach (KeyValuePair<int, GameObject> marker in markers)
            {
                double value;
                if (marker.Value != null && bets.TryGetValue(marker.Key, out value) && value > 0)
                {
                    SetBackground(marker.Value.transform, marker.Key, true);
                }
            }
        }

        public void RefreshTripleRange(int selectedHundreds, IReadOnlyDictionary<int, double> bets)
        {
            foreach (KeyValuePair<int, GameObject> marker in markers)
            {
                // Triple cell names repeat in every hundred-block (2047 and 2347 both use
                // TripleBoard_47), so the shared scene markers are all hidden before the block is
                // redrawn.
                if (marker.Key >= 2000 && marker.Value != null)
                {
                    Hide(marker.Value, marker.Key);
                }
            }

            // Cells without a positive bet are hidden through a fresh scene lookup, because they
            // may have no tracked entry.
            for (int index = 0; index < 100; index++)
            {
                int betIndex = 2000 + selectedHundreds + index;
                double value;
                if (bets.TryGetValue(betIndex, out value) && value > 0)
                {
                    Show(betIndex, value);
                }
                else
                {
                    HideVisibleCell(betIndex);
                }
            }
        }

        private void HideVisibleCell(int betIndex)
        {
            Transform boardRoot = GetBoardRoot(betIndex);
            GameObject cell = FindInHierarchy(boardRoot, GetCellName(betIndex));
            Transform marker = FindMarkerForIndex(betIndex, cell != null ? cell.transform : null, boardRoot);
            if (marker != null)
            {
                Hide(marker.gameObject, betIndex);
            }
        }

        /// <summary>
        /// SetText switches the text objects back on, but they go inactive together with the
        /// marker.
        /// </summary>
        private void Hide(GameObject marker, int betIndex)
        {
            if (marker == null)
            {
                return;
            }

            SetText(marker, string.Empty);
            SetBackground(marker.transform, betIndex, false);
            SetNumberRaised(betIndex, false);
            marker.SetActive(false);
        }

        /// <summary>
        /// Finds or creates a sibling named BetMarkerBackground and layers it and the marker above
        /// the parent cell. It then picks the colour and moves the marker and board number to the
        /// shown or hidden layout.
        /// </summary>
        private void SetBackground(Transform marker, int betIndex, bool visible)
        {
            if (marker == null)
            {
                return;
            }

            SpriteRenderer background;
            if (!backgrounds.TryGetValue(marker, out background) || background == null)
            {
                // A marker without a parent gets no holder, so the method returns below without
                // changing anything.
                Transform holder = marker.parent != null ? marker.parent.Find("BetMarkerBackground") : null;
                if (holder == null && marker.parent != null)
                {
                    holder = new GameObject("BetMarkerBackground").transform;
                    holder.SetParent(marker.parent, false);
                }

                if (holder != null)
                {
                    holder.localPosition = new Vector3(0f, -0.03f, 0.005f);
                    holder.localRotation = Quaternion.identity;
                    holder.localScale = new Vector3(0.98f, 1f, 1f);
                }

                background = holder != null ? holder.GetComponent<SpriteRenderer>() : null;
                if (background == null && holder != null)
                {
                    background = holder.gameObject.AddComponent<SpriteRenderer>();
                }

                if (background == null)
                {
                    return;
                }

                backgrounds[marker] = background;
            }

            // Puts the background one step above the parent cell's renderer and each marker
            // renderer above that, in hierarchy order. A parent at order 5 gives 6 for the
            // background and 7, 8 and so on for the marker. Without a parent renderer, the default
            // layer and order 1 are used.
            Renderer parentRenderer = marker.parent != null ? marker.parent.GetComponent<Renderer>() : null;
            background.sortingLayerID = parentRenderer != null ? parentRenderer.sortingLayerID : 0;
            background.sortingOrder = parentRenderer != null ? parentRenderer.sortingOrder + 1 : 1;
            Renderer[] markerRenderers = marker.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < markerRenderers.Length; index++)
            {
                Renderer markerRenderer = markerRenderers[index];
                if (markerRenderer == null || markerRenderer == background)
                {
                    continue;
                }

                markerRenderer.sortingLayerID = background.sortingLayerID;
                markerRenderer.sortingOrder = background.sortingOrder + 1 + index;
            }

            // Even numbers get the blue sprite and odd numbers red. Triples use the offset from
            // 2000, so 2347 gives 347, which is odd, so red.
            int colorNumber = betIndex < 1000
                ? betIndex
                : betIndex < 2000
                    ? betIndex - 1000
                    : (betIndex - 2000) % 2;
            background.sprite = colorNumber % 2 == 0 ? blueBackground : redBackground;
            // A missing sprite keeps the background hidden even when visible is true.
            background.enabled = visible && background.sprite != null;

            // Because the position is captured only once, a second Show does not push the marker
            // another 0.03 down.
            if (!authoredMarkerPositions.ContainsKey(marker))
            {
                authoredMarkerPositions[marker] = marker.localPosition;
            }

            marker.localPosition = authoredMarkerPositions[marker] + (visible ? Vector3.down * 0.03f : Vector3.zero);
            SetNumberRaised(betIndex, visible);
        }

        /// <summary>
        /// Finds the printed number, such as SingleBoardText_7, DoubleBoardText_05 for 1005 or
        /// TripleBoardText_47 for 2347. It lifts it by 0.24 at 85% scale or restores the cached
        /// values, and skips it if the object is missing.
        /// </summary>
        private void SetNumberRaised(int betIndex, bool raised)
        {
            int number = betIndex < 1000 ? betIndex : betIndex < 2000 ? betIndex - 1000 : (betIndex - 2000) % 100;
            string numberName = betIndex < 1000
                ? "SingleBoardText_" + number
                : betIndex < 2000
                    ? "DoubleBoardText_" + number.ToString("00")
                    : "TripleBoardText_" + number.ToString("00");
            GameObject numberObject = findObject(numberName);
            Transform numberTransform = numberObject != null ? numberObject.transform : null;
            if (numberTransform == null)
            {
                return;
            }

            if (!authoredNumberPositions.ContainsKey(numberTransform))
            {
                authoredNumberPositions[numberTransform] = numberTransform.localPosition;
            }

            if (!authoredNumberScales.ContainsKey(numberTransform))
            {
                authoredNumberScales[numberTransform] = numberTransform.localScale;
            }

            numberTransform.localPosition = authoredNumberPositions[numberTransform] + (raised ? Vector3.up * 0.24f : Vector3.zero);
            numberTransform.localScale = raised ? authoredNumberScales[numberTransform] * 0.85f : authoredNumberScales[numberTransform];
        }

        /// <summary>
        /// A missing root makes every FindInHierarchy call under it return null.
        /// </summary>
        private Transform GetBoardRoot(int index)
        {
            string rootName = index < 1000 ? "SingleBetChart" : index < 2000 ? "DoubleBetChart" : "TripleBetChart";
            GameObject root = findObject(rootName);
            return root != null ? root.transform : null;
        }

        private static string GetCellName(int index)
        {
            if (index < 1000)
            {
                return "SingleBetChart_" + index;
            }

            if (index < 2000)
            {
                return "DoubleBoard_" + (index - 1000).ToString("00");
            }

            return "TripleBoard_" + ((index - 2000) % 100).ToString("00");
        }

        /// <summary>
        /// For singles this matches GetCellName; only doubles and triples drop the zero padding.
        /// </summary>
        private static string GetFallbackCellName(int index)
        {
            if (index < 1000)
            {
                return "SingleBetChart_" + index;
            }

            if (index < 2000)
            {
                return "DoubleBoard_" + (index - 1000);
            }

            return "TripleBoard_" + ((index - 2000) % 100);
        }

        /// <summary>
        /// Searches the root and all its descendants, inactive ones included, and returns the first
        /// exact case-sensitive name match.
        /// </summary>
        private static GameObject FindInHierarchy(Transform root, string objectName)
        {
            if (root == null || string.IsNullOrEmpty(objectName))
            {
                return null;
            }

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < transforms.Length; index++)
            {
                if (transforms[index] != null && transforms[index].name.Equals(
                    objectName,
                    StringComparison.Ordinal))
                {
                    return transforms[index].gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// An explicitly named marker under the board root takes priority over a label inside the
        /// cell.
        /// </summary>
        private static Transform FindMarkerForIndex(int index, Transform fallbackTarget, Transform boardRoot)
        {
            string markerName = index < 1000
                ? "SingleChartBet_" + index
                : index < 2000
                    ? "DoubleBoardBet_" + (index - 1000).ToString("00")
                    : "TripleBoardBet_" + ((index - 2000) % 100).ToString("00");

            GameObject explicitMarker = FindInHierarchy(boardRoot, markerName);
            return explicitMarker != null ? explicitMarker.transform : FindAmountLabel(fallbackTarget);
        }

        /// <summary>
        /// Prefers a direct child named BetMarker. Otherwise it takes the first direct child whose
        /// name contains Bet_ or BoardBet in any case, or that carries a TextMesh or TMP_Text.
        /// </summary>
        private static Transform FindAmountLabel(Transform target)
        {
            if (target == null)
            {
                return null;
            }

            Transform namedLabel = target.Find("BetMarker");
            if (namedLabel != null)
            {
                return namedLabel;
            }

            for (int index = 0; index < target.childCount; index++)
            {
                Transform child = target.GetChild(index);
                if (child.name.IndexOf("Bet_", StringComparison.OrdinalIgnoreCase) >= 0
                    || child.name.IndexOf("BoardBet", StringComparison.OrdinalIgnoreCase) >= 0
                    || child.GetComponent<TextMesh>() != null
                    || child.GetComponent<TMP_Text>() != null)
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the value to every TMP_Text, TextMesh and UI Text under the target, inactive ones
        /// included. It switches each one on so that a label hidden earlier shows again.
        /// </summary>
        private static void SetText(GameObject target, string value)
        {
            if (target == null)
            {
                return;
            }

            TMP_Text[] tmpTexts = target.GetComponentsInChildren<TMP_Text>(true);
            for (int index = 0; index < tmpTexts.Length; index++)
            {
                tmpTexts[index].gameObject.SetActive(true);
                tmpTexts[index].enabled = true;
                tmpTexts[index].text = value;
            }

            TextMesh[] textMeshes = target.GetComponentsInChildren<TextMesh>(true);
            for (int index = 0; index < textMeshes.Length; index++)
            {
                textMeshes[index].gameObject.SetActive(true);
                Renderer renderer = textMeshes[index].GetComponent<Renderer>();
                if (renderer != null)
                {
                    renderer.enabled = true;
                }

                textMeshes[index].text = value;
            }

            Text[] uiTexts = target.GetComponentsInChildren<Text>(true);
            for (int index = 0; index < uiTexts.Length; index++)
            {
                uiTexts[index].gameObject.SetActive(true);
                uiTexts[index].enabled = true;
                uiTexts[index].text = value;
            }
        }
    }
}

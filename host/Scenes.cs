using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RalraVik.Host
{
    /// <summary>The scenes the program has, by name: each builds the objects its code looks up or binds.</summary>
    public static class Scenes
    {
        /// <summary>
        /// Ordinal keys: a name must match case exactly. The indexer initializer lets a repeated
        /// name silently replace the earlier entry.
        /// </summary>
        public static readonly Dictionary<string, Action> All = new Dictionary<string, Action>(StringComparer.Ordinal)
        {
            ["01_Login"] = Login,
            ["02_MainLobby"] = SceneKit.Basics,
            [SevenUpDownScene.Name] = SevenUpDownScene.Build,
            [AndarBaharScene.Name] = AndarBaharScene.Build,
            [TripleFunScene.Name] = TripleFunScene.Build,
            [FunRouletteScene.Name] = FunRouletteScene.Build,
            [FunTargetScene.Name] = FunTargetScene.Build,
            [BingoScene.Name] = BingoScene.Build,
            [NoHoldScene.Name] = NoHoldScene.Build,
            [SuperGoldenWheelScene.Name] = SuperGoldenWheelScene.Build,
            [AviatorScene.Name] = AviatorScene.Build,
        };

        /// <summary>Hands scene building to the stand-in player.</summary>
        public static void Install()
        {
            UnityPlayer.SceneBuilder = name =>
            {
                // An unknown name builds nothing and gives false.
                if (!All.TryGetValue(name, out Action build)) return false;
                build();
                return true;
            };
        }

        /// <summary>The login screen's pieces that the code has: the guarded account field, the glowing login button and the language panel.</summary>
        private static void Login()
        {
            SceneKit.Basics();
            Transform canvas = SceneKit.Canvas();
            GameObject account = SceneKit.Ui("AccountInput", canvas, 0, 200, typeof(Image), typeof(InputField));
            account.GetComponent<InputField>().textComponent = SceneKit.Ui("Text", account.transform, 0, 0, typeof(Text)).GetComponent<Text>();
            // The text does not take raycasts, so pointer hits land on the field's own Image.
            account.GetComponent<InputField>().textComponent.raycastTarget = false;
            account.AddComponent<AccountIdInputGuard>();

            Button login = SceneKit.Button("LoginButton", canvas, 0, 0);
            Image glow = SceneKit.Ui("LoginGlow", login.transform, 0, 0, typeof(Image)).GetComponent<Image>();
            // The glow sits over the button but does not take raycasts, so the pointer still
            // reaches the button.
            glow.raycastTarget = false;
            login.gameObject.AddComponent<LoginHoverGlow>().Bind(glow);

            Button settings = SceneKit.Button("SettingsButton", canvas, 800, 450);
            GameObject panelObject = SceneKit.Ui("LanguagePanel", canvas, 0, -300, typeof(Image));
            Button ok = SceneKit.Button("OkButton", panelObject.transform, 0, 0);
            var panel = panelObject.AddComponent<LanguagePanel>();
            // Set by name; the names must match LanguagePanel's fields.
            SceneKit.SetField(panel, "settingsButton", settings);
            SceneKit.SetField(panel, "okButton", ok);
            settings.onClick.AddListener(() => panel.SetLanguagePanel(true));
            ok.onClick.AddListener(() => panel.SetLanguagePanel(false));
            // Hidden only after LanguagePanel is added, so its Awake has already run; the settings
            // button opens it.
            panelObject.SetActive(false);
        }
    }
}

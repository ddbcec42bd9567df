// Stand-in for the helper library ExtraSkillSlots: four more skill slots on a body, their input buttons and HUD icons.
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace ExtraSkillSlots
{
    // The body's extra skills. On Awake it makes sure the body has the extra input buttons.
    public partial class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst;
        public GenericSkill extraSecond;
        public GenericSkill extraThird;
        public GenericSkill extraFourth;

        void Awake()
        {
            if (GetComponent<ExtraInputBankTest>() == null) gameObject.AddComponent<ExtraInputBankTest>();
        }

        // The HUD that follows this body gets the extra skill icons.
        void Update()
        {
            foreach (var hud in HUD.readOnlyInstanceList)
                if (hud != null && hud.targetBodyObject == gameObject && hud.GetComponent<ExtraHud>() == null)
                    hud.gameObject.AddComponent<ExtraHud>();
        }
    }

    // The extra skills' buttons. For the local player's body they are pushed from keys each fixed
    // step (StubKeys, plain defaults Alpha1..Alpha4); a mod may overwrite them while gathering inputs.
    public partial class ExtraInputBankTest : MonoBehaviour
    {
        public static KeyCode[] StubKeys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4 };

        public InputBankTest.ButtonState extraSkill1;
        public InputBankTest.ButtonState extraSkill2;
        public InputBankTest.ButtonState extraSkill3;
        public InputBankTest.ButtonState extraSkill4;

        CharacterBody body;

        void Awake() { body = GetComponent<CharacterBody>(); }

        void FixedUpdate()
        {
            if (body == null || !body.hasEffectiveAuthority) return;
            var user = LocalUserManager.GetFirstLocalUser();
            if (user == null || user.cachedBody != body) return;
            bool menu = user.isUIFocused;
            extraSkill1.PushState(!menu && Input.GetKey(StubKeys[0]));
            extraSkill2.PushState(!menu && Input.GetKey(StubKeys[1]));
            extraSkill3.PushState(!menu && Input.GetKey(StubKeys[2]));
            extraSkill4.PushState(!menu && Input.GetKey(StubKeys[3]));
        }
    }

    // Extra skill icons on a HUD, copies of the HUD's stock skill icon, each showing one extra skill
    // of the HUD's target body (hidden when that slot is empty).
    public partial class ExtraHud : MonoBehaviour
    {
        public SkillIcon extraSkillIconFirst;
        public SkillIcon extraSkillIconSecond;
        public SkillIcon extraSkillIconThird;
        public SkillIcon extraSkillIconFourth;

        HUD hud;

        void Awake()
        {
            hud = GetComponent<HUD>();
            extraSkillIconFirst = MakeIcon("ExtraSkill1Root", 0);
            extraSkillIconSecond = MakeIcon("ExtraSkill2Root", 1);
            extraSkillIconThird = MakeIcon("ExtraSkill3Root", 2);
            extraSkillIconFourth = MakeIcon("ExtraSkill4Root", 3);
        }

        SkillIcon MakeIcon(string name, int index)
        {
            SkillIcon stock = hud != null && hud.skillIcons != null && hud.skillIcons.Length > 0 ? hud.skillIcons[hud.skillIcons.Length - 1] : null;
            GameObject icon;
            if (stock != null)
            {
                icon = Instantiate(stock.gameObject, stock.transform.parent);
                icon.transform.localPosition = stock.transform.localPosition + new Vector3(-(index + 1) * 40f, 60f, 0f);
            }
            else
            {
                icon = new GameObject(name);
                icon.transform.SetParent(transform, false);
                icon.AddComponent<SkillIcon>();
            }
            icon.name = name;
            // The copy shows the extra slot's own key, not the stock slot's.
            foreach (var binding in icon.GetComponentsInChildren<InputBindingDisplayController>(true))
            {
                binding.actionName = "ExtraSkill" + (index + 1);
                binding.defaultText = ExtraInputBankTest.StubKeys[index].ToString().Replace("Alpha", "");
            }
            return icon.GetComponent<SkillIcon>();
        }

        void Update()
        {
            var body = hud != null ? hud.targetBodyObject : null;
            var locator = body != null ? body.GetComponent<ExtraSkillLocator>() : null;
            Show(extraSkillIconFirst, locator != null ? locator.extraFirst : null);
            Show(extraSkillIconSecond, locator != null ? locator.extraSecond : null);
            Show(extraSkillIconThird, locator != null ? locator.extraThird : null);
            Show(extraSkillIconFourth, locator != null ? locator.extraFourth : null);
        }

        static void Show(SkillIcon icon, GenericSkill skill)
        {
            if (icon == null) return;
            icon.targetSkill = skill;
            if (icon.gameObject.activeSelf != (skill != null)) icon.gameObject.SetActive(skill != null);
        }
    }
}

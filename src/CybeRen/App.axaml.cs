/*
 * Fills the application's resource dictionary with brushes in two layers. AddResources writes flat
 * keys straight into Resources, and each of those gives one value whatever the theme variant; then
 * it calls AddThemeBrushes. AddThemeBrushes builds a dark and a light ResourceDictionary with
 * matching ThemeBrushNN keys and stores them under ThemeDictionaries, so the brush such a key
 * yields depends on the active variant. Both methods only write into the shared Resources. A key
 * written twice, here or in AddPaletteResources, keeps whichever value was written last.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;

namespace CybeRen;

public partial class App : Application
{
    /// <summary>
    /// Registers every brush key before any window is built, so DynamicResource lookups in the
    /// windows find a value on first layout.
    /// </summary>
    private void AddResources()
    {
        // Colours are 0xAARRGGBB, so a leading FF is fully opaque. These keys and the dashboard
        // keys below live in the flat dictionary and resolve the same under Dark and Light.
        Resources["Bg0"] = new SolidColorBrush(Color.FromUInt32(0xFF0B111F));
        // Bg1 sits just above Bg0 in each channel. 0xFF0E1627 reads as alpha 255, red 0x0E (14),
        // green 0x16 (22) and blue 0x27 (39), against 11, 17 and 31 for Bg0.
        Resources["Bg1"] = new SolidColorBrush(Color.FromUInt32(0xFF0E1627));
        Resources["Card"] = new SolidColorBrush(Color.FromUInt32(0xFF121F33));
        // Assigning through the indexer replaces any value the key already had. Running
        // AddResources again therefore swaps in fresh brush objects rather than adding a second
        // entry.
        Resources["Line"] = new SolidColorBrush(Color.FromUInt32(0xFF2B3A58));
        // Text is the lightest value in the flat set: 0xFFE8EEF9 gives red 232, green 238 and blue
        // 249. TextPrimary, at 232, 236 and 240, is close to it but is a separate key.
        Resources["Text"] = new SolidColorBrush(Color.FromUInt32(0xFFE8EEF9));
        Resources["Muted"] = new SolidColorBrush(Color.FromUInt32(0xFF9CB0D0));
        // Orange and Orange2 are unlinked keys. Orange2 0xFF6A00 has green 106 against Orange's
        // 155, so it is the deeper of the two, and changing one leaves the other as it is.
        Resources["Orange"] = new SolidColorBrush(Color.FromUInt32(0xFFFF9B12));
        Resources["Orange2"] = new SolidColorBrush(Color.FromUInt32(0xFFFF6A00));
        // No other key in this method holds Violet's 0xFF8B5CF6, unlike the Cyan, Green and Orange
        // values, which each appear twice.
        Resources["Violet"] = new SolidColorBrush(Color.FromUInt32(0xFF8B5CF6));
        Resources["Green"] = new SolidColorBrush(Color.FromUInt32(0xFF4ADE80));
        // Red 0xFFF87171 and AccentRed 0xFFEF4444 below are different colours. A lookup by one
        // name never falls back to the other.
        Resources["Red"] = new SolidColorBrush(Color.FromUInt32(0xFFF87171));
        // Cyan, Green and Orange repeat the values of AccentCyan, AccentGreen and AccentOrange,
        // but they are separate brush objects, so changing one key leaves the other unchanged.
        Resources["Cyan"] = new SolidColorBrush(Color.FromUInt32(0xFF22D3EE));
        
        // Dashboard brushes
        Resources["AccentBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFF59E0B));
        // AccentBrush, just above, is also written by AddPaletteResources as 0xFF82B5D0. Both
        // write the same flat key, so whichever call runs later decides the colour every lookup of
        // AccentBrush gets. AccentBrushDark keeps 0xFFD97706 either way.
        Resources["AccentBrushDark"] = new SolidColorBrush(Color.FromUInt32(0xFFD97706));
        // BgBase, BgSurface and BgCard differ only by small steps, with red going 15, 26 and 28.
        Resources["BgBase"] = new SolidColorBrush(Color.FromUInt32(0xFF0F1114));
        Resources["BgSurface"] = new SolidColorBrush(Color.FromUInt32(0xFF1A1D23));
        Resources["BgCard"] = new SolidColorBrush(Color.FromUInt32(0xFF1C1F26));
        Resources["BorderBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF2D3139));
        // TextPrimary, TextSecondary and TextMuted darken in steps, with red going 232, 138 and
        // 90.
        Resources["TextPrimary"] = new SolidColorBrush(Color.FromUInt32(0xFFE8ECF0));
        Resources["TextSecondary"] = new SolidColorBrush(Color.FromUInt32(0xFF8A9099));
        Resources["TextMuted"] = new SolidColorBrush(Color.FromUInt32(0xFF5A5F68));
        Resources["AccentRed"] = new SolidColorBrush(Color.FromUInt32(0xFFEF4444));
        Resources["AccentCyan"] = new SolidColorBrush(Color.FromUInt32(0xFF22D3EE));
        Resources["AccentGreen"] = new SolidColorBrush(Color.FromUInt32(0xFF4ADE80));
        Resources["AccentOrange"] = new SolidColorBrush(Color.FromUInt32(0xFFFF9B12));
        // Alpha 0x1A is 26/255, about 10% opacity, over the same F59E0B as AccentBrush. Changing
        // AccentBrush does not retint this highlight.
        Resources["NavActiveBg"] = new SolidColorBrush(Color.FromUInt32(0x1AF59E0B));
        // Alpha 0x08 is 8/255, about 3% white.
        Resources["NavHoverBg"] = new SolidColorBrush(Color.FromUInt32(0x08FFFFFF));

        // Runs after the flat keys. The theme brushes use distinct ThemeBrushNN names, so neither
        // set overrides the other.
        AddThemeBrushes();
    }

    /// <summary>
    /// Builds one dictionary per theme variant under shared ThemeBrushNN keys, so a control bound
    /// by DynamicResource picks up the other set when the active variant changes.
    /// </summary>
    private void AddThemeBrushes()
    {
        // The dark set defines ThemeBrush01 to ThemeBrush59, and the light set stops at
        // ThemeBrush51. Some slots share a value, such as 06 and 46 or 17 and 40, yet stay
        // separate keys.
        var dark = new ResourceDictionary();
        // Dark ThemeBrush01 is red 19, green 23 and blue 31. The light entry under the same key is
        // 0xFFF7F2E7, red 247, so a DynamicResource binding moves from near black to near white
        // when the variant changes.
        dark["ThemeBrush01"] = new SolidColorBrush(Color.FromUInt32(0xFF13171F));
        dark["ThemeBrush02"] = new SolidColorBrush(Color.FromUInt32(0xFF0E1219));
        dark["ThemeBrush03"] = new SolidColorBrush(Color.FromUInt32(0xFF2C3644));
        dark["ThemeBrush04"] = new SolidColorBrush(Color.FromUInt32(0xFFE0E3E7));
        dark["ThemeBrush05"] = new SolidColorBrush(Color.FromUInt32(0xFFA9B0BD));
        dark["ThemeBrush06"] = new SolidColorBrush(Color.FromUInt32(0xFF01AAFF));
        dark["ThemeBrush07"] = new SolidColorBrush(Color.FromUInt32(0xFF2DB56A));
        dark["ThemeBrush08"] = new SolidColorBrush(Color.FromUInt32(0xFF161E2A));
        dark["ThemeBrush09"] = new SolidColorBrush(Color.FromUInt32(0xFF2E8FA3));
        dark["ThemeBrush10"] = new SolidColorBrush(Color.FromUInt32(0xFF0C1016));
        dark["ThemeBrush11"] = new SolidColorBrush(Color.FromUInt32(0xFF1F2732));
        dark["ThemeBrush12"] = new SolidColorBrush(Color.FromUInt32(0xFF1E5B85));
        dark["ThemeBrush13"] = new SolidColorBrush(Color.FromUInt32(0xFF10301A));
        dark["ThemeBrush14"] = new SolidColorBrush(Color.FromUInt32(0xFF1A501F));
        // Dark 15 and 17 differ (0x33200C against 0x3A2109), while the light set gives both
        // 0xF2DDC9, and 16 and 18 behave the same way. Merging two slots because they match in one
        // variant would change the other variant.
        dark["ThemeBrush15"] = new SolidColorBrush(Color.FromUInt32(0xFF33200C));
        dark["ThemeBrush16"] = new SolidColorBrush(Color.FromUInt32(0xFF503013));
        dark["ThemeBrush17"] = new SolidColorBrush(Color.FromUInt32(0xFF3A2109));
        dark["ThemeBrush18"] = new SolidColorBrush(Color.FromUInt32(0xFF643814));
        dark["ThemeBrush19"] = new SolidColorBrush(Color.FromUInt32(0xFF1C242B));
        dark["ThemeBrush20"] = new SolidColorBrush(Color.FromUInt32(0xFF1E242E));
        dark["ThemeBrush21"] = new SolidColorBrush(Color.FromUInt32(0xFF14374E));
        dark["ThemeBrush22"] = new SolidColorBrush(Color.FromUInt32(0xFF2A3341));
        // Dark 23 and 31 share 0xFF10151C, yet light 23 is 0xFFFDFAF3 and light 31 is 0xFFF0E9DB,
        // so both keys are needed.
        dark["ThemeBrush23"] = new SolidColorBrush(Color.FromUInt32(0xFF10151C));
        dark["ThemeBrush24"] = new SolidColorBrush(Color.FromUInt32(0xFF171D26));
        dark["ThemeBrush25"] = new SolidColorBrush(Color.FromUInt32(0xFF182029));
        dark["ThemeBrush26"] = new SolidColorBrush(Color.FromUInt32(0xFF173C51));
        dark["ThemeBrush27"] = new SolidColorBrush(Color.FromUInt32(0xFFD99642));
        // Dark 28 and 39 share 0xFFF57C00, but light 28 is 0xFFB5561F and light 39 is 0xFFB85A00.
        dark["ThemeBrush28"] = new SolidColorBrush(Color.FromUInt32(0xFFF57C00));
        dark["ThemeBrush29"] = new SolidColorBrush(Color.FromUInt32(0xFFF28500));
        dark["ThemeBrush30"] = new SolidColorBrush(Color.FromUInt32(0xFF5CC2D6));
        dark["ThemeBrush31"] = new SolidColorBrush(Color.FromUInt32(0xFF10151C));
        dark["ThemeBrush32"] = new SolidColorBrush(Color.FromUInt32(0xFF7B8495));
        dark["ThemeBrush33"] = new SolidColorBrush(Color.FromUInt32(0xFF3A2F1D));
        dark["ThemeBrush34"] = new SolidColorBrush(Color.FromUInt32(0xFF604626));
        dark["ThemeBrush35"] = new SolidColorBrush(Color.FromUInt32(0xFFF0C878));
        dark["ThemeBrush36"] = new SolidColorBrush(Color.FromUInt32(0xFF463C28));
        dark["ThemeBrush37"] = new SolidColorBrush(Color.FromUInt32(0xFFD9B27C));
        // ThemeBrush38 is 0xFF06B025 in both sets, so a variant change leaves its colour as it is.
        // It is still defined in each dictionary so that each one holds the key.
        dark["ThemeBrush38"] = new SolidColorBrush(Color.FromUInt32(0xFF06B025));
        dark["ThemeBrush39"] = new SolidColorBrush(Color.FromUInt32(0xFFF57C00));
        dark["ThemeBrush40"] = new SolidColorBrush(Color.FromUInt32(0xFF3A2109));
        dark["ThemeBrush41"] = new SolidColorBrush(Color.FromUInt32(0xFF643814));
        dark["ThemeBrush42"] = new SolidColorBrush(Color.FromUInt32(0xFF2A3341));
        dark["ThemeBrush43"] = new SolidColorBrush(Color.FromUInt32(0xFF232B37));
        dark["ThemeBrush44"] = new SolidColorBrush(Color.FromUInt32(0xFF123039));
        dark["ThemeBrush45"] = new SolidColorBrush(Color.FromUInt32(0xFF205260));
        dark["ThemeBrush46"] = new SolidColorBrush(Color.FromUInt32(0xFF01AAFF));
        dark["ThemeBrush47"] = new SolidColorBrush(Color.FromUInt32(0xFF0F2C40));
        dark["ThemeBrush48"] = new SolidColorBrush(Color.FromUInt32(0xFFE0B955));
        dark["ThemeBrush49"] = new SolidColorBrush(Color.FromUInt32(0xFF2F2A18));
        dark["ThemeBrush50"] = new SolidColorBrush(Color.FromUInt32(0xFF8B8CFF));
        // ThemeBrush52 to ThemeBrush59 are eight keys with no entry in the light dictionary. Here
        // 52 and 54 repeat 19, and 53 and 55 repeat 03.
        dark["ThemeBrush51"] = new SolidColorBrush(Color.FromUInt32(0xFF23244F));
        dark["ThemeBrush52"] = new SolidColorBrush(Color.FromUInt32(0xFF1C242B));
        dark["ThemeBrush53"] = new SolidColorBrush(Color.FromUInt32(0xFF2C3644));
        dark["ThemeBrush54"] = new SolidColorBrush(Color.FromUInt32(0xFF1C242B));
        dark["ThemeBrush55"] = new SolidColorBrush(Color.FromUInt32(0xFF2C3644));
        dark["ThemeBrush56"] = new SolidColorBrush(Color.FromUInt32(0xFF1E2630));
        // 57 and 58 hold the same 0xFF09608E as two separate brushes, so editing one key's value
        // leaves the other's colour unchanged.
        dark["ThemeBrush57"] = new SolidColorBrush(Color.FromUInt32(0xFF09608E));
        dark["ThemeBrush58"] = new SolidColorBrush(Color.FromUInt32(0xFF09608E));
        dark["ThemeBrush59"] = new SolidColorBrush(Color.FromUInt32(0xFF83480E));

        // Each light value pairs by key with the dark one above. A control gets it only while the
        // Light variant is in effect.
        var light = new ResourceDictionary();
        light["ThemeBrush01"] = new SolidColorBrush(Color.FromUInt32(0xFFF7F2E7));
        // Light 02 and 24 share 0xFFFFFDF8, and light 08 and 11 share 0xFFFBF7EE. Their dark
        // values (0x0E1219 against 0x171D26, and 0x161E2A against 0x1F2732) all differ.
        light["ThemeBrush02"] = new SolidColorBrush(Color.FromUInt32(0xFFFFFDF8));
        // Light 03 and light 08 carry the same values as WindowBorderBrush and
        // WindowBackgroundBrush in AddPaletteResources. They are separate objects under separate
        // keys, so editing one does not retint the other.
        light["ThemeBrush03"] = new SolidColorBrush(Color.FromUInt32(0xFFB6B3AC));
        light["ThemeBrush04"] = new SolidColorBrush(Color.FromUInt32(0xFF26221C));
        light["ThemeBrush05"] = new SolidColorBrush(Color.FromUInt32(0xFF5F584C));
        light["ThemeBrush06"] = new SolidColorBrush(Color.FromUInt32(0xFF0A72B0));
        light["ThemeBrush07"] = new SolidColorBrush(Color.FromUInt32(0xFF1F7A45));
        light["ThemeBrush08"] = new SolidColorBrush(Color.FromUInt32(0xFFFBF7EE));
        light["ThemeBrush09"] = new SolidColorBrush(Color.FromUInt32(0xFF2F7FB0));
        light["ThemeBrush10"] = new SolidColorBrush(Color.FromUInt32(0xFFF2ECE0));
        light["ThemeBrush11"] = new SolidColorBrush(Color.FromUInt32(0xFFFBF7EE));
        light["ThemeBrush12"] = new SolidColorBrush(Color.FromUInt32(0xFF8FBBD6));
        light["ThemeBrush13"] = new SolidColorBrush(Color.FromUInt32(0xFFC9E2D3));
        light["ThemeBrush14"] = new SolidColorBrush(Color.FromUInt32(0xFFB4D0BE));
        light["ThemeBrush15"] = new SolidColorBrush(Color.FromUInt32(0xFFF2DDC9));
        light["ThemeBrush16"] = new SolidColorBrush(Color.FromUInt32(0xFFE2CAB2));
        light["ThemeBrush17"] = new SolidColorBrush(Color.FromUInt32(0xFFF2DDC9));
        light["ThemeBrush18"] = new SolidColorBrush(Color.FromUInt32(0xFFE2CAB2));
        light["ThemeBrush19"] = new SolidColorBrush(Color.FromUInt32(0xFFF4EEE1));
        light["ThemeBrush20"] = new SolidColorBrush(Color.FromUInt32(0xFFDEDCD4));
        light["ThemeBrush21"] = new SolidColorBrush(Color.FromUInt32(0xFFCFE6F5));
        light["ThemeBrush22"] = new SolidColorBrush(Color.FromUInt32(0xFFC2BFB7));
        light["ThemeBrush23"] = new SolidColorBrush(Color.FromUInt32(0xFFFDFAF3));
        light["ThemeBrush24"] = new SolidColorBrush(Color.FromUInt32(0xFFFFFDF8));
        light["ThemeBrush25"] = new SolidColorBrush(Color.FromUInt32(0xFFF0E9D9));
        light["ThemeBrush26"] = new SolidColorBrush(Color.FromUInt32(0xFFD9EBF6));
        light["ThemeBrush27"] = new SolidColorBrush(Color.FromUInt32(0xFFB8691A));
        light["ThemeBrush28"] = new SolidColorBrush(Color.FromUInt32(0xFFB5561F));
        light["ThemeBrush29"] = new SolidColorBrush(Color.FromUInt32(0xFFE07A00));
        light["ThemeBrush30"] = new SolidColorBrush(Color.FromUInt32(0xFF0A6FA8));
        light["ThemeBrush31"] = new SolidColorBrush(Color.FromUInt32(0xFFF0E9DB));
        light["ThemeBrush32"] = new SolidColorBrush(Color.FromUInt32(0xFF867D6C));
        light["ThemeBrush33"] = new SolidColorBrush(Color.FromUInt32(0xFFF3E2C2));
        light["ThemeBrush34"] = new SolidColorBrush(Color.FromUInt32(0xFFDEC197));
        light["ThemeBrush35"] = new SolidColorBrush(Color.FromUInt32(0xFF8A5A12));
        light["ThemeBrush36"] = new SolidColorBrush(Color.FromUInt32(0xFFE1C9A1));
        light["ThemeBrush37"] = new SolidColorBrush(Color.FromUInt32(0xFF8A6428));
        light["ThemeBrush38"] = new SolidColorBrush(Color.FromUInt32(0xFF06B025));
        light["ThemeBrush39"] = new SolidColorBrush(Color.FromUInt32(0xFFB85A00));
        // Light 40 and 41 repeat light 33 and 34, while in the dark set 40 and 41 repeat 17 and 18
        // instead. The pairing of equal slots is different in each variant.
        light["ThemeBrush40"] = new SolidColorBrush(Color.FromUInt32(0xFFF3E2C2));
        light["ThemeBrush41"] = new SolidColorBrush(Color.FromUInt32(0xFFDEC197));
        light["ThemeBrush42"] = new SolidColorBrush(Color.FromUInt32(0xFFD6D1C6));
        light["ThemeBrush43"] = new SolidColorBrush(Color.FromUInt32(0xFFE2DDD3));
        light["ThemeBrush44"] = new SolidColorBrush(Color.FromUInt32(0xFFD9ECF8));
        light["ThemeBrush45"] = new SolidColorBrush(Color.FromUInt32(0xFFBDD7E4));
        light["ThemeBrush46"] = new SolidColorBrush(Color.FromUInt32(0xFF0A72B0));
        // Light 44 and 47 share 0xFFD9ECF8. In the dark set, 44 is 0xFF123039 and 47 is
        // 0xFF0F2C40.
        light["ThemeBrush47"] = new SolidColorBrush(Color.FromUInt32(0xFFD9ECF8));
        light["ThemeBrush48"] = new SolidColorBrush(Color.FromUInt32(0xFF8A6A12));
        light["ThemeBrush49"] = new SolidColorBrush(Color.FromUInt32(0xFFF3E6C2));
        light["ThemeBrush50"] = new SolidColorBrush(Color.FromUInt32(0xFF4F52C7));
        light["ThemeBrush51"] = new SolidColorBrush(Color.FromUInt32(0xFFE2E2FA));

        // The dictionary in use follows the actual theme variant. App.axaml requests Dark, so the
        // dark set applies unless the variant changes at run time. The indexer replaces any
        // dictionary already stored for that variant.
        Resources.ThemeDictionaries[ThemeVariant.Dark] = dark;
        // Without this entry, a switch to Light would find no light dictionary for any
        // ThemeBrushNN key. Setting both entries gives keys 01 to 51 a value under either variant.
        Resources.ThemeDictionaries[ThemeVariant.Light] = light;
    }
}

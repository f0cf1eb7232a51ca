/*
 * Maps a theme id to a fixed palette and writes it into the application's resources as brushes.
 * Apply picks a NativeTheme from the static table, then calls Set once per color to update the
 * brush stored under each resource key. Set uses Application.Current, so Apply must run after the
 * WPF application exists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace SyroTro.Native.Services
{
/// <summary>
/// Colors are hex strings that are parsed only when the theme is applied, so a malformed value
/// throws at that point.
/// </summary>
public sealed record NativeTheme(string Id,string Name,string Background,string Panel,string Surface,string Border,string Text,string TextSecondary,string Muted,string Accent,string AccentInk);
public static class NativeThemeService
{
 /// <summary>
 /// The first entry is the fallback for unknown ids, so its position matters.
 /// </summary>
 public static IReadOnlyList<NativeTheme> Themes{get;}=new[]{
new NativeTheme("green","Зелёная","#111219","#15161E","#242630","#30323D","#EEEFF5","#BFC2CD","#9296A5","#C2F56B","#243019"),
new NativeTheme("white","Белая","#F5F7FB","#FFFFFF","#E2E8F1","#CAD3E0","#192535","#384B63","#51647C","#2455C6","#FFFFFF"),
new NativeTheme("black","Чёрная","#050608","#0C0E12","#20242C","#303640","#F5F6FA","#C2C8D2","#A0A7B4","#E3E8F0","#17202C"),
new NativeTheme("pink","Розовая","#1B111B","#241824","#3A2A3B","#50394F","#FFF0F8","#E0C5D7","#BDA0B5","#F7A8D5","#3B1830"),
new NativeTheme("red","Красная","#1C1114","#28191E","#402C33","#55383F","#FFF0EF","#DFC3C5","#BEA0A6","#FF9D98","#3B1418"),
new NativeTheme("blue","Синяя","#101828","#172238","#2B3A54","#3B4D6C","#EFF5FF","#C3D0E5","#A0B1CD","#9BC4FF","#142B4C"),
new NativeTheme("purple","Фиолетовая","#191326","#231B34","#3A3050","#4C3E65","#F7F0FF","#D5C7E8","#B4A5CC","#C7B2FF","#2A1A45"),
new NativeTheme("teal","Бирюзовая","#0D1D20","#14292D","#284248","#36565D","#ECFCF8","#BEDBD8","#9CBFBE","#7DE0D1","#0F3431"),
new NativeTheme("orange","Оранжевая","#20170F","#2B2017","#443528","#594431","#FFF6EA","#E3CDB2","#C2AB8D","#FFC28A","#42250C"),
new NativeTheme("graphite","Графитовая","#20242B","#292E37","#404956","#525D6B","#F3F5F9","#CED5E0","#B2BDCF","#C6D2E4","#202C3E")
};
 public static NativeTheme Apply(string id)
 {
  // A null or unmatched id selects Themes[0], the "green" entry, instead of failing.
  var theme=Themes.FirstOrDefault(item=>item.Id==id)??Themes[0];
  Set("InkBrush",theme.Background);
  Set("PanelBrush",theme.Panel);
  Set("PanelRaisedBrush",theme.Surface);
  Set("BorderBrush",theme.Border);
  Set("TextBrush",theme.Text);
  Set("TextSecondaryBrush",theme.TextSecondary);
  Set("MutedBrush",theme.Muted);
  Set("LimeBrush",theme.Accent);
  Set("LimeInkBrush",theme.AccentInk);
  return theme;
 }
 static void Set(string key,string color)
 {
  var value=(Color)ColorConverter.ConvertFromString(color);
  // Changing an unfrozen brush recolors every element that holds that instance. A frozen brush
  // can't change, so a new brush replaces it under the key.
  if(Application.Current.Resources[key] is SolidColorBrush brush&&!brush.IsFrozen)brush.Color=value;
  else Application.Current.Resources[key]=new SolidColorBrush(value);
 }
}
}

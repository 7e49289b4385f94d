/*
 * Builds the spoken label for a focused menu control by trying sources in a fixed order and
 * returning the first that gives text. Screen-specific handlers come first, then product rows,
 * sliders, voice and checkbox events, title and game menu labels. After those come the control's
 * own or descendant text, then a translation of its click and enter event names. Checkbox results
 * are prefixed with their checked state by DecorateControlValue. When nothing resolves, a generic
 * button or control label with the navigation id is returned.
 */
using System;
using System.Collections.Generic;
using Il2CppNVLMaker;
using Il2CppNVLMaker.Components;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BunnyEShopAccess;

/// <summary>
/// 解析焦点控件的朗读标签
/// </summary>
public sealed class MenuLabelResolver
{
    private readonly GameAccess _gameAccess;

    public MenuLabelResolver(GameAccess gameAccess)
    {
        _gameAccess = gameAccess;
    }

    /// <summary>
    /// The order matters, because a control that more than one handler recognises is labelled by
    /// the earliest one.
    /// </summary>
    public string Resolve(SerializableControl control, int navigationId)
    {
        if (InitialShopDetailsNavigationHandler.TryGetLabel(control, out string initialShop))
            return initialShop;
        if (CustomShopNavigationHandler.TryGetLabel(control, out string shop))
            return shop;
        if (ChatNavigationHandler.TryGetLabel(control, out string chat))
            return chat;
        if (ReplayNavigationHandler.TryGetLabel(control, out string replay))
            return replay;
        if (WeeklyStarNavigationHandler.TryGetLabel(control, out string weeklyStar))
            return weeklyStar;
        if (WeekendNavigationHandler.TryGetLabel(control, out string weekend))
            return weekend;
        if (TalentMarketNavigationHandler.TryGetLabel(control, out string talentMarket))
            return talentMarket;
        if (OutingGameNavigationHandler.TryGetLabel(control, out string outingGame))
            return outingGame;
        if (OutingCityNavigationHandler.TryGetLabel(control, out string outingCity))
            return outingCity;
        if (NewsTrendNavigationHandler.TryGetLabel(control, out string newsTrend))
            return newsTrend;
        if (OutingCollectionHandler.TryGetLabel(control, out string outingCollection))
            return outingCollection;
        if (WarehouseCapacityNavigationHandler.TryGetLabel(control, out string warehouse))
            return warehouse;
        if (ProductFilterCheckboxHandler.TryGetLabel(control, out string filterCheckbox))
            return filterCheckbox;
        if (ProductFilterPaneHandler.TryGetLabel(control, out string filterAction))
            return filterAction;
        if (MarketNavigationHandler.TryGetLabel(control, out string market))
            return market;
        if (MarketPurchaseHandler.TryGetLabel(control, out string marketPurchase))
            return marketPurchase;
        if (ProductDetailsMessageHandler.TryGetLabel(control, out string detailsMessage))
            return detailsMessage;
        if (PromotionSelectionNavigationHandler.TryGetLabel(control, out string promotionSelection))
            return promotionSelection;
        if (HarvestReportNavigationHandler.TryGetLabel(control, out string harvestReport))
            return harvestReport;
        if (WeeklyReportNavigationHandler.TryGetLabel(control, out string weeklyReport))
            return weeklyReport;
        if (FreeDailyReportNavigationHandler.TryGetLabel(control, out string freeDaily))
            return freeDaily;
        if (FreeWeeklyReportNavigationHandler.TryGetLabel(control, out string freeWeekly))
            return freeWeekly;
        if (FreeResearchNavigationHandler.TryGetLabel(control, out string freeResearch))
            return freeResearch;
        if (EndingSummaryNavigationHandler.TryGetLabel(control, out string ending))
            return ending;
        if (HistoryNavigationHandler.TryGetLabel(control, out string history))
            return history;
        if (SalesDetailsNavigationHandler.TryGetLabel(control, out string salesDetails))
            return salesDetails;
        if (ManualNavigationHandler.TryGetLabel(control, out string manual))
            return manual;
        if (MarketChartNavigationHandler.TryGetLabel(control, out string marketChart))
            return marketChart;
        if (GameplayNoticeNavigationHandler.IsBody(control))
            return GameplayNoticeNavigationHandler.Read(control);
        if (ModalContentNavigationHandler.TryGetLabel(control, out string modalContent))
            return modalContent;
        if (AfterSalesContentHandler.TryGetChoiceLabel(control, out string afterSales))
            return afterSales;
        if (ShopInformationHandler.TryGetLabel(control, out string shopInformation))
            return shopInformation;
        if (ProductInformationHandler.TryGetLabel(control, out string productInformation))
            return productInformation;
        if (ProductListingHandler.TryGetLabel(control, out string productListing))
            return productListing;
        if (QuestNavigationHandler.TryGetDetails(control, out string quest))
            return quest;

        // Page 0 uses the auto-save wording and any other number uses the manual-save wording.
        if (SaveLoadPageHandler.TryGetPageNumber(control, out int savePage))
            return Loc.Get(savePage == 0 ? "save_page_auto" : "save_page_manual", savePage);

        // 产品行的两列结构保存在隔离后的原生 TextSpriteControl 中。
        // 点击热区和滚动展示文字分别是未知大小的随机 RectTransform 子级，不能凭文本猜测结构。
        if (ProductNavigationHandler.IsProductRow(control))
        {
            // The two column texts are taken from fixed detached indices on the row. A catalog row
            // uses only the first one.
            var productName = control.GetDetachedByIndex(10002)?
                .TryCast<TextSpriteControl>();
            var productQuantity = control.GetDetachedByIndex(10016)?
                .TryCast<TextSpriteControl>();
            if (ProductNavigationHandler.IsCatalogRow(control))
            {
                if (CatalogRowFormatter.TryFormat(productName?._text, out string catalogRow))
                    return catalogRow;
            }
            else if (ProductRowFormatter.TryFormat(productName?._text, productQuantity?._text,
                out string productRow, ProductCategoryHandler.Read(control)))
            {
                return ProductSupplementHandler.DecorateRow(control, productRow);
            }
            // When the row's text cannot be formatted, resolution carries on through the later,
            // general sources.
            DebugLogger.Warning("Product row has an unrecognized native text layout; using its visible text.");
        }

        if (GameplayResultHandler.TryGetButtonLabel(control, out string resultButton))
            return resultButton;

        var settingsSlider = SettingsSliderHandler.GetSlider(control);
        if (settingsSlider != null) return SettingsSliderHandler.Describe(settingsSlider);
        // For a stop action the checkbox value picks the wording: checked gives "voice_disabled"
        // and unchecked gives "voice_enabled". Otherwise the action is a preview.
        if (VoiceSettingsHandler.TryGetAction(control, out var voiceButton, out string voiceLabel, out bool stopAction))
        {
            if (!stopAction) return Loc.Get("voice_preview", voiceLabel);
            return Loc.Get(control.TryCast<CheckBoxControl>()!.Value
                ? "voice_disabled"
                : "voice_enabled", voiceLabel);
        }

        var checkBox = control.TryCast<CheckBoxControl>();
        // The music pause toggle is checked before the general event lookup so that it gets its
        // own pause or resume wording.
        if (checkBox?._onchanged?.AsString() == "bgm_pause")
            return Loc.Get(checkBox.Value ? "music_pause" : "music_resume");

        // 游戏原生开关的事件名保存在 CheckBoxControl.OnChanged。
        if (checkBox != null &&
            Loc.TryGetEventLabel(checkBox._onchanged?.AsString() ?? "", out string checkBoxLabel))
        {
            return DecorateControlValue(control, checkBoxLabel);
        }

        if (TitlePageLabelResolver.TryResolve(control, out string titleLabel))
            return titleLabel;
        if (GameMenuNavigationHandler.TryDescribe(control, out string gameMenu, out _))
            return gameMenu;

        // 尝试从控件直接读取文字
        string directText = TryGetDirectText(control);
        if (!string.IsNullOrEmpty(directText))
        {
            return DecorateControlValue(control, directText);
        }

        // 尝试读取 OnClick/OnEnter 事件并翻译
        var (clickEvent, enterEvent) = TryGetEventNames(control);
        // The navigation id is passed so the selector can use it in its choice. The source it
        // reports is only logged.
        if (ControlLabelSelector.TryResolve(clickEvent, enterEvent, navigationId,
            out string label, out string source))
        {
            DebugLogger.Log(LogCategory.Game, "MenuLabelResolver",
                $"navigation={navigationId}, source={source}, label={label}");
            return DecorateControlValue(control, label);
        }

        DebugLogger.Log(LogCategory.Game, "MenuLabelResolver",
            $"navigation={navigationId}, unresolvedClick={clickEvent}, unresolvedEnter={enterEvent}");
        // The fallback label includes the navigation id so that controls without a label can still
        // be told apart.
        return control.TryCast<ButtonControl>() != null
            ? Loc.Get("unknown_button", navigationId)
            : Loc.Get("unknown_control", navigationId);
    }

    /// <summary>
    /// 直接读取控件上的文字
    /// </summary>
    private string TryGetDirectText(SerializableControl control)
    {
        // The control's own text fields are tried in order: sprite text, window text, then input
        // box text. Input box text is wrapped as an input value.
        try
        {
            string direct = TextSanitizer.Clean(control.TryCast<TextSpriteControl>()?._text);
            if (!string.IsNullOrEmpty(direct))
            {
                return direct;
            }

            direct = TextSanitizer.Clean(control.TryCast<TextWindowControl>()?._text);
            if (!string.IsNullOrEmpty(direct))
            {
                return direct;
            }

            direct = TextSanitizer.Clean(control.TryCast<InputBoxControl>()?._text);
            if (!string.IsNullOrEmpty(direct))
            {
                return Loc.Get("input_value", direct);
            }

            // 自定义控件常把可见文字保存在子层级 TextEx，而不是控件自身字段。
            // 以控件真实物体为边界匹配：名称、luastring 或索引中的普通词形不会误判为祖先。
            string scope = GameAccess.ObjectPath(control.gameObject);
            var texts = new List<string>();
            // Every TextEx in the scene is scanned on each call. Inactive texts are skipped.
            foreach (var text in _gameAccess.FindAll<TextEx>())
            {
                if (!text.gameObject.activeInHierarchy) continue;
                string path = GameAccess.ObjectPath(text.gameObject);
                if (!path.Equals(scope, StringComparison.Ordinal) &&
                    !path.StartsWith(scope + "/", StringComparison.Ordinal)) continue;
                direct = TextSanitizer.Clean(text._text);
                // Duplicate strings are kept only once, in the order they were found, and are
                // joined with a full-width comma. With no matching text the result is empty.
                if (!string.IsNullOrEmpty(direct) && !texts.Contains(direct)) texts.Add(direct);
            }
            return string.Join("，", texts);
        }
        catch (Exception ex)
        {
            // Any failure while reading is logged and results in an empty string, so the caller
            // moves on to event names.
            DebugLogger.Error("读取焦点控件文字失败", ex);
        }

        return string.Empty;
    }

    /// <summary>
    /// A control that is not clickable, or one that throws, gives two empty names.
    /// </summary>
    private static (string clickEvent, string enterEvent) TryGetEventNames(SerializableControl control)
    {
        try
        {
            var clickableControl = control.TryCast<ClickableControl>();
            if (clickableControl == null) return (string.Empty, string.Empty);
            return (NormalizeEventName(clickableControl.OnClick?.AsString()),
                NormalizeEventName(clickableControl.OnEnter?.AsString()));
        }
        catch (Exception ex)
        {
            DebugLogger.Error("读取焦点控件事件失败", ex);
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Quotes and spaces are removed from both ends. For example, "\"start_game\"" becomes
    /// start_game.
    /// </summary>
    private static string NormalizeEventName(string value) =>
        TextSanitizer.Clean(value).Trim('"', '\'', ' ');

    /// <summary>
    /// Controls that are not checkboxes keep the label unchanged. A checkbox label is wrapped with
    /// its checked or unchecked wording.
    /// </summary>
    private static string DecorateControlValue(SerializableControl control, string label)
    {
        var checkBox = control.TryCast<CheckBoxControl>();
        if (checkBox == null)
        {
            return label;
        }

        if (!checkBox.Value)
        {
            return Loc.Get("checkbox_unchecked", label);
        }

        return Loc.Get("checkbox_checked", label);
    }
}

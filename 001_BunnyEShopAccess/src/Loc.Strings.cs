/*
 * Fills the Loc tables that the lookup methods in Loc.cs read. AddStrings puts every Chinese
 * template into Strings, AddEventLabels ties game event names to template keys through Map, and
 * AddNavigationLabels ties two numeric navigation ids to keys. Loc.Initialize runs the three in
 * that order, guarded by its flag. The event and navigation tables hold keys, not text, so the
 * text is fetched through Get only when a label is requested. Templates use composite-format
 * placeholders that Get fills with string.Format, and a template requested with no arguments comes
 * back unformatted.
 */
namespace BunnyEShopAccess;

public static partial class Loc
{
    /// <summary>
    /// Writes by indexer, so a key assigned twice keeps its last value instead of throwing. Key
    /// case matters because Strings compares ordinally. The category loop near the end also calls
    /// Map, which only stores a key, so it does not depend on AddEventLabels having run first.
    /// </summary>
    private static void AddStrings()
    {
        // 对话
        Strings["chat_question"] = "要和谁聊天呢？";
        Strings["chat_character_1"] = "兔牙";
        Strings["chat_character_2"] = "喵爷";
        Strings["chat_character_3"] = "奶糖";
        // Templates with {0} must be requested with at least one argument, because Get skips
        // string.Format when there are none and would return the literal braces.
        Strings["chat_already_talked"] = "{0}，已聊过";
        Strings["chat_focus_failed"] = "聊天页面暂时无法获取焦点。";
        Strings["free_research_value"] = "{0}，{1}";
        // Three placeholders. If fewer arguments reach Get, string.Format throws FormatException,
        // which Get catches and logs before returning this raw template.
        Strings["free_research_progress_change"] = "{0}，从{1}到{2}";
        Strings["free_research_no_project"] = "当前研究项目，无";
        Strings["free_research_no_progress"] = "当前研究进度，无";
        Strings["free_research_no_cost"] = "研究经费消耗，无";
        Strings["free_research_daily_cost"] = "研究经费消耗，每天{0}元";
        Strings["free_research_level"] = "{0}级";
        Strings["free_research_current_level"] = "当前等级，{0}";
        // free_research_project joins three parts with full stops. free_research_append joins two,
        // so one more part can be added to an already built string.
        Strings["free_research_project"] = "{0}。{1}。{2}";
        Strings["free_research_append"] = "{0}。{1}";
        Strings["free_research_selected"] = "已选中";
        Strings["free_research_not_selectable"] = "不可选择";
        Strings["free_research_change"] = "更改研究项目";
        Strings["free_research_speed"] = "加快研究速度";
        Strings["free_research_stop"] = "停止研究";
        Strings["free_research_focus_failed"] = "研究页面焦点暂不可用";
        Strings["free_research_return_failed"] = "研究项目自动返回失败，请手动选择返回。";
        Strings["free_research_adjust_failed"] = "研究投入调整未成功";

        // 顶层菜单和功能页
        Strings["mod_loaded"] = "小白兔电商无障碍模组已加载";
        Strings["log_maintenance_failed"] = "日志维护未能全部完成，详情已记录；游戏和读屏可以继续使用";
        Strings["save_page_auto"] = "自动存档";
        // {0} is the slot named in the question. delete_auto_question is the same sentence for
        // automatic saves.
        Strings["delete_save_question"] = "确定要删除存档{0}吗？周目永久加成会保留。";
        Strings["delete_auto_question"] = "确定要删除自动存档{0}吗？周目永久加成会保留。";
        Strings["delete_save_done_focus"] = "存档已删除。{0}";
        Strings["delete_save_failed"] = "删除过程遇到错误，请重新查看存档列表并检查日志。周目永久加成不会删除。";
        Strings["save_page_manual"] = "手动存档第{0}页";

        Strings["auto_dialogue_enabled"] = "自动对话已开启";
        Strings["auto_dialogue_disabled"] = "自动对话已关闭";
        Strings["auto_dialogue_unavailable"] = "当前无法切换自动对话";
        Strings["auto_dialogue_completion_unsupported"] = "当前读屏不支持检测朗读结束，自动对话仍使用游戏原本的速度";
        Strings["auto_dialogue_completion_failed"] = "无法检测朗读状态，自动对话已关闭，请按回车继续";
        // Both are pass-through templates. focus_item returns its one argument as text, and
        // focus_with_context joins two parts with a full stop, so ("A", "B") gives "A。B".
        Strings["focus_item"] = "{0}";
        Strings["focus_with_context"] = "{0}。{1}";

        Strings["weekend_heading"] = "周日活动";
        Strings["weekend_tuya"] = "和兔牙一起度过";
        Strings["weekend_miaoye"] = "和喵爷一起度过";
        Strings["weekend_naitang"] = "和奶糖一起度过";
        Strings["weekend_yanwang"] = "抽空去见见阎王";
        Strings["weekend_rest"] = "休息";
        // {0} is an activity name, and the result appends a locked marker. For example, "休息" in
        // gives "休息，未解锁" out.
        Strings["weekend_locked"] = "{0}，未解锁";
        Strings["weekend_hint_unavailable"] = "{0}，活动说明暂时无法读取";
        Strings["weekend_focus_failed"] = "周日活动焦点未能定位，请按上下光标重新浏览。";

        // 商品
        Strings["product_list_all"] = "上架该类商品";
        Strings["product_unlist_all"] = "下架该类商品";
        Strings["product_in_stock"] = "显示有货";
        Strings["product_out_of_stock"] = "显示无货";
        Strings["product_show_all"] = "全部";
        Strings["product_show_listed"] = "显示已上架";
        Strings["product_show_unlisted"] = "显示未上架";
        Strings["product_category_all"] = "全部";
        // Starts with a comma and has no placeholder, so it is concatenated after a label rather
        // than formatted around one.
        Strings["product_filter_checked"] = "，已选中";
        Strings["product_filter_failed"] = "暂时无法筛选商品。";
        Strings["product_filter_back"] = "返回";
        // Seven placeholders, {0} to {6}. {1} and {2} sit side by side with no separator, so the
        // text passed as {2} must carry any spacing it needs.
        Strings["product_row"] = "{0}，{1}{2}。零售价 {3}。平均进货价 {4}。库存 {5}。待发货 {6}";
        Strings["purchase_price_none"] = "无";
        Strings["product_listed"] = "已上架";
        Strings["product_unlisted"] = "未上架";
        Strings["product_listing_unavailable"] = "这件商品当前没有可用的上下架操作。";
        Strings["product_listing_failed"] = "暂时无法操作这件商品的上下架。";
        Strings["product_listing_list"] = "上架商品";
        Strings["product_listing_unlist"] = "下架商品";
        Strings["product_batch_list"] = "上架当前列表";
        Strings["product_batch_unlist"] = "下架当前列表";
        Strings["product_batch_no_list"] = "当前列表没有需要上架的商品。";
        Strings["product_batch_no_unlist"] = "当前列表没有需要下架的商品。";
        Strings["product_batch_listed"] = "已上架{0}件商品。";
        Strings["product_batch_unlisted"] = "已下架{0}件商品。";
        Strings["product_batch_restricted"] = "{0}件商品因游戏限制未更改。";
        Strings["product_batch_failed"] = "批量上下架已停止，无法核实当前商品操作。请检查列表状态。";
        Strings["product_details_message_failed"] = "商品详情提示暂时无法使用。";
        Strings["modal_focus_failed"] = "正文未能获得焦点，请用行首键定位。";
        // The trend, category, arrival, restock and origin entries below all start with a full
        // stop. This lets them be appended to a product row one after another without the caller
        // adding separators.
        Strings["product_trend"] = "。大盘涨跌 {0}";
        Strings["product_trend_up_small"] = "。大盘小幅上涨";
        Strings["product_trend_up"] = "。大盘上涨";
        Strings["product_trend_up_large"] = "。大盘大幅上涨";
        Strings["product_trend_down_small"] = "。大盘小幅下跌";
        Strings["product_trend_down"] = "。大盘下跌";
        Strings["product_trend_down_large"] = "。大盘大幅下跌";
        Strings["product_row_category"] = "。品类，{0}";
        Strings["product_category_self_grown"] = "自研萝卜";
        // {1} is the unlocked count and {2} the total. For example, ("X", 3, 10) gives
        // "X，已解锁3件，共10件".
        Strings["outing_collection"] = "{0}，已解锁{1}件，共{2}件";
        Strings["outing_collection_unavailable"] = "{0}，解锁数量暂时无法读取";
        Strings["product_arrival"] = "。进货日 {0}";
        Strings["product_restock_days"] = "。进货日，{0}";
        Strings["product_restock_none"] = "无";
        Strings["product_restock_unreadable"] = "。进货日，暂时无法读取";
        // Day keys exist only for 1 through 6. A request for any other number finds no entry, so
        // Get logs a warning and returns the key text itself.
        Strings["product_restock_day_1"] = "周一";
        Strings["product_restock_day_2"] = "周二";
        Strings["product_restock_day_3"] = "周三";
        Strings["product_restock_day_4"] = "周四";
        Strings["product_restock_day_5"] = "周五";
        Strings["product_restock_day_6"] = "周六";
        Strings["product_origin"] = "。进货地点，{0}";
        Strings["product_trend_unavailable"] = "。大盘涨跌，暂无信息";
        Strings["product_details"] = "商品详情。{0}。{1}";
        Strings["product_details_title"] = "商品详情";
        Strings["product_details_content"] = "{0}。{1}";
        Strings["product_details_full"] = "商品详情。{0}";
        Strings["catalog_row"] = "{0}。基础销量 {1}。基础售价 {2}。基础进货价 {3}";
        Strings["catalog_details"] = "商品详情。{0}。分类，{1}。{2}";
        Strings["catalog_no_description"] = "当前没有显示商品介绍";
        Strings["quest_details"] = "{0}。{1}";
        Strings["quest_marked_heading"] = "{0}，{1}";
        // Position in this array is the category number: index i becomes key product_category_i
        // and event itemtypebtn_i. Inserting or removing an entry shifts the number of every later
        // one, so existing event names would then read a different category.
        var productCategoryNames = new[]
        {
            "全品类",
            "自研类",
            "正版仙丹",
            "仙丹仿制品",
            "仙丹衍生品",
            "生鲜食材",
            "加工材料",
            "饰品",
            "奢侈品",
            "旅游纪念品",
            "山寨法宝",
            "古董",
            "保健品",
            "化妆品",
            "零食饮料",
            "烟酒",
            "盲盒",
            "数码产品",
            "文化产品"
        };
        for (var i = 0; i < productCategoryNames.Length; i++)
        {
            // For example, i = 2 writes product_category_2 and maps itemtypebtn_2 to it. This key
            // family does not collide with product_category_all or product_category_self_grown.
            var key = $"product_category_{i}";
            Strings[key] = productCategoryNames[i];
            // Only the key is stored. Because EventLabelKeys ignores case, an event named
            // ITEMTYPEBTN_2 resolves to the same label.
            Map($"itemtypebtn_{i}", key);
        }

        // 操作反馈
        Strings["work_in_progress"] = "正在执行操作，请稍候。";
        Strings["operation_result_continue"] = "按回车继续。";
        // The extra variant takes a third part, {2}, between the first two parts and the continue
        // prompt.
        Strings["operation_result_review"] = "{0}。{1}。按回车继续。";
        Strings["operation_result_review_extra"] = "{0}。{1}。{2}。按回车继续。";
        Strings["operation_result_continue_failed"] = "操作结果暂时无法继续，请再按一次回车。";
        Strings["research_notice_continue_failed"] = "研究提示暂时无法继续，请再按一次回车。";
        Strings["native_confirmation_unavailable"] = "当前确认提示读取失败。";

        // 游戏结算
        Strings["daily_report"] = "本日结算。{0}，{1}。{2}，{3}。{4}，本日新增{5}。";
        Strings["weekly_report_entry"] = "本周结算。{0}";
        Strings["free_daily_heading"] = "本日结算";
        Strings["free_weekly_heading"] = "本周结算";
        Strings["free_weekly_confirm"] = "继续";
        Strings["free_daily_value"] = "{0}，{1}";
        Strings["free_daily_added_sales"] = "本日新增流水（周末进账），{0}";
        Strings["free_daily_confirm"] = "继续";
        Strings["free_daily_details_failed"] = "详情暂时无法打开或返回，请回到本日结算后重试。";
        Strings["free_daily_focus_failed"] = "本日结算暂时无法聚焦，请按 Home 定位。";
        Strings["weekly_report_value"] = "{0}，{1}";
        Strings["weekly_report_change"] = "{0}。变化，{1}";
        Strings["weekly_report_rank"] = "本周店铺评分，{0}";
        // weekly_report_rank carries the rating in {0}. The _unreadable form has no placeholder
        // and covers a rating whose image could not be read as text.
        Strings["weekly_report_rank_unreadable"] = "本周店铺评分，图片无法识别";
        Strings["weekly_report_focus_failed"] = "本周结算内容无法聚焦，请按 Home 重试。";
        Strings["report_details"] = "详情";
        Strings["report_continue"] = "继续";
        Strings["harvest_heading"] = "本次收获";
        Strings["ending_summary_heading"] = "通关总结";
        Strings["ending_summary_continue"] = "继续";
        Strings["ending_summary_rank"] = "店铺评级，{0}";
        Strings["ending_summary_rank_unreadable"] = "店铺评级，图片无法识别";
        Strings["ending_summary_value"] = "{0}，{1}";
        Strings["ending_summary_award"] = "{0}，{1}次";
        Strings["initial_shop_custom"] = "自定义的店铺";
        Strings["custom_shop_heading"] = "自定义店铺";
        Strings["custom_shop_reset"] = "重置";
        // {1} is the fee in yuan. The _selected variant adds the selected marker after the fee.
        Strings["custom_shop_trait"] = "{0}，费用{1}元";
        Strings["custom_shop_trait_selected"] = "{0}，费用{1}元，已选中";
        // Three placeholders, where {2} is the starting-cash bonus in yuan. The
        // custom_shop_inherit_0 to _2 entries below are plain names with no placeholders.
        Strings["custom_shop_inherited"] = "{0}，{1}，初始资金加成{2}元";
        Strings["custom_shop_inherit_0"] = "每周之星";
        Strings["custom_shop_inherit_1"] = "保留的正版仙丹SE";
        Strings["custom_shop_inherit_2"] = "保留的正版仙丹SE-PRO";
        Strings["custom_shop_focus_failed"] = "自定义店铺暂时无法获取焦点。";
        Strings["ending_summary_focus_failed"] = "通关总结暂时无法获取焦点。";
        Strings["ending_summary_continue_failed"] = "通关总结暂时无法继续。";
        Strings["harvest_row"] = "{0}，收获数量 {1}";
        Strings["harvest_read_failed"] = "收获信息读取失败";
        Strings["harvest_focus_failed"] = "收获信息无法聚焦，请按 Home 重试。";
        Strings["promotion_selection_heading"] = "选择促销商品";
        // {1} is the stock count. The _selected variant puts the selected marker between the name
        // and the stock.
        Strings["promotion_selection_product"] = "{0}，库存 {1}";
        Strings["promotion_selection_product_selected"] = "{0}，已选中，库存 {1}";
        Strings["promotion_selection_confirm"] = "确认促销";
        Strings["promotion_selection_read_failed"] = "促销商品信息读取失败";
        Strings["promotion_selection_focus_failed"] = "促销商品无法聚焦，请按 Home 重试。";
        Strings["sales_report_row"] = "{0}，销量 {1}";
        Strings["sales_report_empty"] = "暂无销售明细";
        Strings["sales_report_read_failed"] = "销售明细读取失败";
        Strings["sales_report_details"] = "销售详情。{0}。返回可关闭详情。";
        Strings["report_confirm"] = "确认";

        // 图片按钮和输入框
        Strings["unknown_button"] = "未命名按钮，导航编号 {0}";
        Strings["unknown_control"] = "未命名控件，导航编号 {0}";
        Strings["checkbox_checked"] = "{0}，已选中";
        Strings["checkbox_unchecked"] = "{0}，未选中";
        Strings["input_value"] = "输入框，当前内容：{0}";
        Strings["dialog_text"] = "{0}";
        Strings["dialog_speaker_text"] = "{0}：{1}";
        Strings["talent_heading"] = "三河人才市场";
        Strings["outing_gameshop"] = "倒闭的电玩店";
        Strings["outing_hotel"] = "黄泉旅店";
        Strings["outing_capacity"] = "仓库剩余容量，{0}";
        // The prices here are fixed text, not placeholders, so Get returns them unchanged whatever
        // the game shows.
        Strings["outing_draw99"] = "九十九连抽，9888元";
        Strings["outing_draw990"] = "九百九十连抽，98888元";
        Strings["outing_bag_small"] = "小福袋，888元";
        Strings["outing_bag_middle"] = "中福袋，8888元";
        Strings["outing_bag_large"] = "大福袋，88888元";
        Strings["outing_action_unavailable"] = "{0}，暂不可用";
        Strings["outing_game_failed"] = "此外出页面暂时无法读取。";
        Strings["talent_cash"] = "当前现金，{0}元";
        Strings["talent_pending"] = "待处理售后，{0}件";
        Strings["talent_dialogue"] = "人物提示，{0}";
        Strings["talent_urgent"] = "紧急处理售后";
        Strings["talent_outsource"] = "长期售后外包";
        Strings["talent_focus_failed"] = "人才市场焦点未能定位，请按上下光标重新浏览。";
        Strings["outing_city_heading"] = "当前城市，{0}";
        Strings["outing_city_abyss"] = "深渊市";
        Strings["outing_city_port"] = "阴间贸易港";
        Strings["outing_city_previous"] = "上一个城市";
        Strings["outing_city_next"] = "下一个城市";
        Strings["outing_city_return"] = "返回游戏";
        Strings["outing_city_focus_failed"] = "城市列表焦点未能定位，请按上下光标重新浏览。";
        Strings["exit_popup_unavailable"] = "退出确认框的文字暂时无法读取，按Escape取消。";
        Strings["subtitles_enabled"] = "开启字幕朗读";
        Strings["subtitles_partial"] = "部分朗读字幕";
        Strings["subtitles_disabled"] = "关闭字幕朗读";
        Strings["subtitle_voice_unavailable"] = "字幕配音信息读取失败";
        Strings["subtitle_review_unavailable"] = "当前字幕读取失败";
        Strings["shop_information_heading"] = "店铺信息";
        Strings["shop_value"] = "{0}，{1}";
        Strings["shop_cash"] = "现金";
        Strings["shop_weekly_income"] = "本周预计收入";
        Strings["shop_income_amount"] = "{0}元";
        Strings["shop_fans"] = "店铺粉丝数";
        Strings["shop_orders"] = "待发货订单";
        Strings["shop_reputation"] = "店铺声誉";
        Strings["shop_capacity"] = "仓库剩余";
        Strings["shop_free_capacity"] = "仓库容量";
        Strings["shop_free_research"] = "研发能力";
        // Two placeholders, the current value and the maximum. For example, (30, 100) gives
        // "当前容量，30/100".
        Strings["warehouse_current_capacity"] = "当前容量，{0}/{1}";
        Strings["warehouse_capacity_unavailable"] = "当前容量暂时无法读取";
        Strings["warehouse_capacity_focus_failed"] = "仓库容量信息暂时无法聚焦";
        Strings["research_current_status"] = "当前等级，{0}。{1}";
        Strings["shop_products"] = "在售商品数";
        Strings["shop_disputes"] = "待处理纠纷";
        Strings["shop_yield"] = "萝卜产量";
        Strings["shop_taste"] = "萝卜口味";
        Strings["shop_research"] = "产品研发";
        Strings["shop_week"] = "当前周";
        Strings["shop_day"] = "当前日";
        Strings["shop_unreadable_value"] = "暂时无法读取";
        Strings["shop_navigation_failed"] = "未能切换信息焦点，请按行首键重新定位。";

        // 事件菜单
        Strings["event_title_start"] = "开始游戏";
        Strings["event_title_load"] = "读取游戏";
        Strings["event_title_options"] = "设置";
        Strings["event_title_extra"] = "额外内容";
        Strings["event_title_exit"] = "退出游戏";
        Strings["event_title_site"] = "官方网站";
        Strings["event_title_self"] = "剧情回顾";
        Strings["replay_category"] = "分类，{0}";
        Strings["replay_character"] = "{0}";
        Strings["replay_selected"] = "{0}，已选中";
        Strings["replay_locked"] = "剧情{0}，未解锁";
        Strings["replay_story"] = "剧情{0}，{1}，回放";
        Strings["replay_focus_failed"] = "剧情回顾暂时无法获取焦点。";
        Strings["replay_read_failed"] = "这条剧情的显示文字暂时无法读取。";
        Strings["subtitle_window_hidden"] = "字幕窗口已隐藏";
        Strings["subtitle_window_shown"] = "字幕窗口已显示";
        Strings["event_bgm_list"] = "音乐厅";
        Strings["event_cg_mode"] = "兔牙像簿";
        Strings["navigation_mode_story"] = "剧情模式";
        Strings["navigation_mode_free"] = "自由模式";
        Strings["event_back"] = "返回";
        Strings["event_bgm_stop"] = "停止播放";
        Strings["event_settings_basic"] = "基础设置";
        Strings["event_settings_manual"] = "操作说明";
        // The long manual entries are split across two source lines, but each is a single string.
        Strings["manual_ctrl"] =
            "Ctrl 键。按住不放，游戏加速；松开按键，恢复正常。";
        Strings["manual_history"] =
            "鼠标滚轮向上。在对话中查看历史记录。";
        Strings["manual_fullscreen"] = "Alt 加 Enter。切换全屏和窗口模式。";
        Strings["manual_quit"] = "Alt 加 F4。退出游戏。";
        Strings["manual_save"] = "SAVE，存档。保存游戏。";
        Strings["manual_load"] = "LOAD，读档。读取游戏。";
        Strings["manual_auto"] =
            "AUTO，自动。解放双手，开启剧情自动播放模式。";
        Strings["manual_menu"] =
            "MENU，主菜单。进入主选单，可以在这里查看商品列表和商品的进货日期等信息。";
        Strings["manual_resize"] =
            "调整窗口大小。鼠标移动到游戏窗口边缘，出现双向箭头时，可以拖动调整窗口大小。";
        Strings["manual_resolution"] =
            "游戏原生分辨率为 1920 乘 1080。推荐在此分辨率或全屏模式下游玩。";
        Strings["manual_focus_failed"] = "操作说明焦点读取失败";
        Strings["event_settings_voice"] = "角色语音开关";
        Strings["set_window"] = "窗口模式";
        Strings["set_screen"] = "全屏模式";
        Strings["set_allskip"] = "快进所有文本";
        Strings["set_readskip"] = "仅快进已读文本";
        Strings["set_alwaysrun"] = "后台运行";
        Strings["set_foreonly"] = "仅前台运行";
        Strings["set_textspeed"] = "文本速度";
        Strings["set_autospeed"] = "自动播放速度";
        Strings["set_bgmvol"] = "音乐音量";
        Strings["set_sevol"] = "音效音量";
        Strings["set_voicevol"] = "语音音量";
        // slider_value takes the label in {0} and the value in {1}. slider_changed_value holds
        // only the value.
        Strings["slider_value"] = "{0}，{1}，滑块";
        Strings["slider_changed_value"] = "{0}";
        Strings["advertising_price"] = "{0}元";
        Strings["slider_hint"] = "左右方向键调整数值，上下方向键浏览";
        Strings["gallery_image"] = "鉴赏图片 {0}，已解锁";
        Strings["gallery_page"] = "转到第 {0} 页";
        Strings["music_pause"] = "暂停播放";
        Strings["music_resume"] = "继续播放";
        Strings["voice_preview"] = "试听{0}语音";
        Strings["voice_navigation_failed"] = "角色语音焦点读取失败，请返回后重试。";
        Strings["voice_enabled"] = "{0}语音，已开启";
        Strings["voice_disabled"] = "{0}语音，已关闭";
        Strings["event_previous_page"] = "上一页";
        Strings["event_next_page"] = "下一页";
        Strings["event_yes"] = "是";
        Strings["event_no"] = "否";
        // {0} is one-based: TryGetNumberedEventLabel adds 1 to the parsed event suffix before
        // formatting event_save_slot, event_item and event_select_item.
        Strings["event_save_slot"] = "存档槽 {0}";
        Strings["event_item"] = "物品 {0}";
        Strings["event_select_item"] = "选择物品 {0}";
        Strings["event_menu_save"] = "保存游戏";
        Strings["event_menu_load"] = "读取游戏";
        Strings["event_menu_options"] = "设置";
        Strings["event_menu_history"] = "历史记录";
        Strings["history_return"] = "返回游戏";
        Strings["history_empty"] = "暂无历史记录";
        Strings["history_blank"] = "空白记录";
        Strings["history_read_failed"] = "历史记录读取失败";
        Strings["event_menu_auto"] = "自动播放";
        Strings["event_menu_skip"] = "快进";
        Strings["event_menu_hide"] = "隐藏界面";
        Strings["event_menu_title"] = "返回标题界面";
        Strings["event_menu_exit"] = "退出游戏";
        Strings["event_menu_other"] = "其他";

        // 游戏菜单
        Strings["game_menu_return"] = "返回游戏";
        Strings["game_menu_load"] = "读取存档";
        Strings["game_menu_catalog"] = "商品图鉴";
        Strings["game_menu_save_unavailable"] = "保存功能暂时无法打开，请返回主界面重试";
        Strings["game_menu_focus_failed"] = "主菜单首项无法聚焦，请按 Home 定位。";
        Strings["main_shortcut_unavailable"] = "快捷键对应的游戏按钮暂时不可用";
        Strings["save_return_unavailable"] = "保存完成，但无法自动返回，请按 Escape 返回";
        Strings["title_initial_focus_failed"] = "开始游戏无法聚焦，请按 Home 定位。";
        Strings["initial_shop_tuya"] = "兔牙喜欢的店铺";
        Strings["initial_shop_miaoye"] = "喵爷喜欢的店铺";
        Strings["initial_shop_naitang"] = "奶糖喜欢的店铺";
        Strings["initial_shop_confirm"] = "确定";
        Strings["initial_shop_details_focus_failed"] = "店铺详情暂时无法聚焦，请按 Home 定位。";
        Strings["weekly_star_heading"] = "每周之星";
        Strings["news_trend_heading"] = "大盘涨跌趋势";
        Strings["news_trend_continue"] = "继续";
        Strings["news_trend_row"] = "{0}{1}";
        Strings["news_trend_focus_failed"] = "大盘涨跌趋势暂时无法聚焦，请按 Home 定位。";
        Strings["news_trend_read_failed"] = "此项大盘信息暂时无法读取。";
        Strings["news_trend_continue_failed"] = "大盘涨跌趋势暂时无法继续。";
        Strings["weekly_star_confirm"] = "确认";
        Strings["weekly_star_next"] = "下一页";
        Strings["market_chart_category"] = "{0}。当前大盘指数{1}";
        Strings["market_chart_point"] = "第{0}周，大盘指数{1}";
        Strings["market_chart_failed"] = "市场大盘走势暂时无法读取";
        Strings["weekly_star_progress"] = "{0}，{1}。{2}";
        Strings["weekly_star_complete"] = "已完成";
        Strings["weekly_star_incomplete"] = "未完成";
        Strings["weekly_star_goal"] = "{0}{1}。{2}";
        Strings["weekly_star_focus_failed"] = "每周之星暂时无法聚焦，请按 Home 定位。";
        Strings["game_menu_quests"] = "任务";

        // 图片按钮
        Strings["event_business_advertise"] = "宣传活动";
        Strings["event_business_chat"] = "聊天";
        Strings["event_business_dungeon"] = "外出探索";
        Strings["event_business_item"] = "商品列表";
        Strings["event_business_leave"] = "离开";
        Strings["event_business_market"] = "市场";
        // The placeholders appear out of numeric order. Callers pass {0} name, {1} category, {2}
        // market stock, {3} purchase price and {4} held count. {5} follows {3} with no separator,
        // so its text must bring its own leading punctuation, as the retail entries below do.
        Strings["market_product_row"] = "{0}，品类 {1}。当前进货价 {3}{5}。市场库存 {2}。持有 {4}";
        Strings["market_current_retail"] = "。零售价 {0}";
        Strings["market_current_retail_unavailable"] = "。零售价暂时无法读取";
        Strings["market_read_failed"] = "市场内容暂时无法读取。";
        Strings["market_manage"] = "商品管理";
        // market_purchase_body and market_purchase_action are separate entries with identical
        // text, so editing one leaves the other unchanged.
        Strings["market_purchase_body"] = "{0}。购买数量 {1}";
        Strings["market_purchase_action"] = "{0}。购买数量 {1}";
        // {2} is the total cost. For example, ("X", 5, 100) gives "X。购买数量 5，将花费100元".
        Strings["market_purchase_total"] = "{0}。购买数量 {1}，将花费{2}元";
        Strings["market_purchase_total_unavailable"] = "{0}。购买数量 {1}，总价暂时无法读取";
        Strings["market_decrease"] = "减少 {0}";
        Strings["market_increase"] = "增加 {0}";
        Strings["market_action_unavailable"] = "此操作当前不可用。";
        Strings["market_minimum"] = "最小";
        Strings["market_filter_selected"] = "{0}，已筛选";
        Strings["market_filter_empty"] = "{0}，已筛选，暂无对应商品";
        Strings["market_filter_all"] = "全部";
        Strings["market_no_products"] = "暂无商品";
        Strings["market_no_category_products"] = "暂无此类商品";
        Strings["market_trend_none"] = "。大盘暂无涨跌标记";
        Strings["event_business_menu"] = "主菜单";
        Strings["event_business_news"] = "新闻";
        Strings["event_business_out"] = "出门";
        Strings["event_business_research"] = "研究";
        Strings["event_business_rest"] = "休息";
        Strings["event_business_sale"] = "促销";
        Strings["event_business_service"] = "售后";
        Strings["product_activity_row"] = "{0}，{1}";
        Strings["product_activity_heading"] = "商品动态";
        Strings["product_activity_empty"] = "当前没有显示商品动态";
        Strings["product_activity_failed"] = "暂时无法进入商品动态，请稍后重试";
        // Four placeholders in a fixed order: user, product, request and reason.
        Strings["after_sales_request"] = "用户，{0}。商品，{1}。要求，{2}。售后理由，{3}";
        Strings["event_business_warehouse"] = "仓库";
        Strings["event_business_save"] = "保存进度";
        Strings["event_service_agree"] = "同意";
        Strings["event_service_refuse"] = "拒绝";
        Strings["event_item_action_1"] = "物品操作一";
        Strings["event_item_action_2"] = "物品操作二";
        Strings["event_item_action_3"] = "物品操作三";
        Strings["event_item_action_4"] = "物品操作四";
        Strings["event_swap_left"] = "向左切换";
        Strings["event_swap_right"] = "向右切换";
        Strings["event_swap_up"] = "向上切换";
        Strings["event_harvest_return"] = "继续";
        Strings["event_update_stream"] = "更新直播";
    }

    /// <summary>
    /// Builds EventLabelKeys, mapping game event names to keys in Strings, and also adds the
    /// voice-name strings. Only keys are stored here, so a key with no text shows up later when Get
    /// returns the key itself.
    /// </summary>
    private static void AddEventLabels()
    {
        // Parallel to voiceCharacterNames by position: entry i of one pairs with entry i of the
        // other, and both hold 24 entries. The loop runs over this array's length, so a shorter
        // names array would throw IndexOutOfRangeException, and extra names would be ignored.
        var voiceCharacterIds = new[]
        {
            "tuya",
            "miaoye",
            "naitang",
            "yilong",
            "xiaoqing",
            "suzhen",
            "xiaomu",
            "xiaoyu",
            "tudi",
            "huangniujing",
            "huzi",
            "xiongsan",
            "pengdashi",
            "xiaoxiezi",
            "zhangyuge",
            "dachai",
            "baozitou",
            "bailaoban",
            "fangonggong",
            "kuaidiyuan",
            "cunzhang",
            "aquan",
            "dingzi",
            "other"
        };
        var voiceCharacterNames = new[]
        {
            "兔牙",
            "喵爷",
            "奶糖",
            "一龙",
            "小青",
            "素贞",
            "未知角色",
            "小鱼",
            "土地",
            "黄牛精",
            "虎子",
            "熊三",
            "彭大师",
            "小蝎子",
            "章鱼哥",
            "大柴",
            "豹子头",
            "白老板",
            "饭公公",
            "快递员",
            "村长",
            "阿全",
            "钉子",
            "其他角色"
        };
        for (var i = 0; i < voiceCharacterIds.Length; i++)
        {
            // For example, i = 0 writes voice_name_tuya and maps voicesetting_chara_tuya to it.
            // The last id, other, gives voice_name_other.
            var key = $"voice_name_{voiceCharacterIds[i]}";
            Strings[key] = voiceCharacterNames[i];
            Map($"voicesetting_chara_{voiceCharacterIds[i]}", key);
        }

        Map("t_start", "event_title_start");
        Map("t_load", "event_title_load");
        Map("t_option", "event_title_options");
        Map("t_extra", "event_title_extra");
        Map("t_exit", "event_title_exit");
        Map("t_url", "event_title_site");
        Map("t_self", "event_title_self");
        Map("t_bgmlist", "event_bgm_list");
        Map("t_cgmode", "event_cg_mode");

        // Several return buttons share event_back, so they all read the same word. Map allows any
        // number of event names per key.
        Map("sl_return", "event_back");
        Map("btn_return", "event_back");
        Map("bgm_return", "event_back");
        Map("cg_return", "event_back");
        Map("bgm_stop", "event_bgm_stop");
        Map("btn_setting", "event_settings_basic");
        Map("btn_manual", "event_settings_manual");
        Map("btn_voicesetting", "event_settings_voice");
        // For these settings, the event name and the string key are the same text, so each maps to
        // itself. Every name here has a matching entry in AddStrings.
        foreach (var setting in new[]
        {
            "set_window",
            "set_screen",
            "set_allskip",
            "set_readskip",
            "set_alwaysrun",
            "set_foreonly",
            "set_textspeed",
            "set_autospeed",
            "set_bgmvol",
            "set_sevol",
            "set_voicevol"
        })
        {
            Map(setting, setting);
        }
        Map("item_return", "event_back");
        Map("task_return", "event_back");
        Map("selitem_return", "event_back");
        Map("harvest_return", "event_harvest_return");
        Map("sl_prev", "event_previous_page");
        Map("sl_next", "event_next_page");
        Map("ynbtn_yes", "event_yes");
        Map("ynbtn_no", "event_no");
        Map("exit_yes", "event_yes");
        Map("exit_no", "event_no");
        Map("menu_save", "event_menu_save");
        Map("menu_load", "event_menu_load");
        Map("menu_option", "event_menu_options");
        Map("menu_history", "event_menu_history");
        Map("menu_auto", "event_menu_auto");
        Map("menu_skip", "event_menu_skip");
        Map("menu_hide", "event_menu_hide");
        Map("menu_totitle", "event_menu_title");
        Map("menu_exit", "event_menu_exit");
        Map("menu_other", "event_menu_other");

        Map("edubtn_advertise", "event_business_advertise");
        Map("edubtn_chat", "event_business_chat");
        Map("edubtn_dungeon", "event_business_dungeon");
        Map("edubtn_item", "event_business_item");
        Map("edubtn_leave", "event_business_leave");
        Map("edubtn_market", "event_business_market");
        Map("edubtn_menu", "event_business_menu");
        Map("edubtn_news", "event_business_news");
        Map("edubtn_out", "event_business_out");
        Map("edubtn_research", "event_business_research");
        Map("edubtn_rest", "event_business_rest");
        Map("edubtn_sale", "event_business_sale");
        Map("edubtn_service", "event_business_service");
        Map("edubtn_warehouse", "event_business_warehouse");
        Map("edubtn_save", "event_business_save");
        Map("edubtn_service_agree", "event_service_agree");
        Map("edubtn_service_refuse", "event_service_refuse");
        Map("item_btn1", "event_item_action_1");
        Map("item_btn2", "event_item_action_2");
        // item_btn3 and item_btn4 take the product listing labels rather than event_item_action
        // keys.
        Map("item_btn3", "product_list_all");
        Map("item_btn4", "product_unlist_all");
        // Event names spelled fliter are matched as written: case is ignored, but spelling is not.
        Map("btn_fliter_only", "product_in_stock");
        Map("btn_fliter_all", "product_show_all");
        Map("swapleft", "event_swap_left");
        Map("swapright", "event_swap_right");
        Map("swapup", "event_swap_up");
        Map("update_stream", "event_update_stream");
    }

    /// <summary>
    /// Writes by indexer, so mapping the same event name again replaces the earlier key instead of
    /// throwing. The label key is not checked against Strings here.
    /// </summary>
    private static void Map(string eventName, string labelKey)
    {
        EventLabelKeys[eventName] = labelKey;
    }

    private static void AddNavigationLabels()
    {
        // Navigation ids are exact integer keys. Only these two have labels, and
        // TryGetNavigationLabel returns false for every other id.
        NavigationLabelKeys[5002] = "navigation_mode_story";
        NavigationLabelKeys[5003] = "navigation_mode_free";
    }
}

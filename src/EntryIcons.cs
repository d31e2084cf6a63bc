/*
 * Maps a schedule entry to a picture icon, either by the key stored on the entry or by scanning
 * its title for keywords. At type initialization every keyword in the fixed icon table is passed
 * through the same normalizer that titles use, and the results are cached per icon, so lookups
 * never normalize keywords again. For resolves an entry by checking the 'none' key first, then an
 * exact key lookup, then the automatic title match, which keeps the longest keyword found. Title
 * matching treats all-ASCII keywords as whole words and any other keyword as a plain substring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Definitions of the picture icons a schedule entry can carry. Each entry keeps
/// only the key string in its Icon field; the glyph, the display name and the
/// keywords are defined here. An entry without a known key gets the icon whose
/// keyword matches its title, and the key 'none' shows no picture at all.
/// Looking a term up first folds katakana into hiragana, so either way of
/// writing a word finds the same icon.
/// </summary>
internal static class EntryIcons {
	/// <summary>The key that draws no picture at all.</summary>
	public const string NoneKey = "none";

	/// <summary>All the icons, in the order they are shown to choose from.</summary>
	public static readonly EntryIcon[] All = new EntryIcon[] {
		new EntryIcon("study", "\uE7BE", "勉強", new string[] { "勉強", "宿題", "課題", "予習", "復習", "自習", "学習", "テスト", "試験", "模試", "受験", "塾", "授業", "講義", "ゼミ", "学校", "大学", "高校", "中学", "小学校", "補習", "単語", "暗記", "問題集", "参考書", "過去問", "演習", "国語", "理科", "社会科", "物理", "化学", "生物", "歴史", "地理", "古文", "漢文", "漢字", "研究", "study", "homework", "exam", "lesson", "school" }),
		new EntryIcon("reading", "\uE736", "読書", new string[] { "読書", "本を読", "読む", "小説", "漫画", "マンガ", "雑誌", "絵本", "新聞", "文庫", "read", "book", "kindle" }),
		new EntryIcon("pc", "\uE7F8", "パソコン", new string[] { "パソコン", "pc", "pc作業", "パソコン作業", "ノートパソコン", "エクセル", "excel", "ワード", "word", "パワポ", "powerpoint", "スライド", "資料作成", "タイピング", "インターネット", "ネット", "調べ物", "windows", "mac", "バックアップ", "データ整理", "pc整理" }),
		new EntryIcon("code", "\uE756", "プログラミング", new string[] { "プログラミング", "プログラム", "コード", "コーディング", "開発", "実装", "アプリ", "ソフト", "github", "git", "python", "java", "javascript", "c#", "unity", "html", "css", "リリース", "ビルド", "welnelio", "code", "coding" }),
		new EntryIcon("bug", "\uEBE8", "バグ・不具合", new string[] { "バグ", "デバッグ", "不具合", "エラー", "バグ修正", "動作確認", "bug", "debug" }),
		new EntryIcon("game", "\uE7FC", "ゲーム", new string[] { "ゲーム", "game", "ゲーセン", "switch", "スイッチ", "ps5", "ps4", "プレステ", "steam", "マイクラ", "minecraft", "ポケモン", "スプラ", "フォートナイト", "apex", "valorant", "ガチャ", "周回", "ランクマ", "対戦", "eスポーツ", "ボードゲーム", "ボドゲ", "麻雀", "将棋", "囲碁", "チェス", "トランプ" }),
		new EntryIcon("music", "\uE8D6", "音楽・楽器", new string[] { "音楽", "曲", "music", "ピアノ", "ギター", "ベース", "ドラム", "バイオリン", "歌", "カラオケ", "ライブ", "コンサート", "合唱", "吹奏楽", "軽音", "バンド", "作曲", "楽器", "発表会", "ボカロ", "dtm" }),
		new EntryIcon("listen", "\uE7F6", "聴く", new string[] { "聴く", "聞く", "イヤホン", "ヘッドホン", "ポッドキャスト", "ラジオ", "bgm", "作業用bgm", "asmr", "spotify", "音声", "オーディオブック", "podcast" }),
		new EntryIcon("video", "\uE8B2", "動画・映画", new string[] { "動画", "映画", "youtube", "ユーチューブ", "netflix", "ネトフリ", "アニメ", "ドラマ", "テレビ", "tv", "編集", "動画編集", "録画", "鑑賞", "視聴", "プライムビデオ", "映画館" }),
		new EntryIcon("broadcast", "\uE93E", "配信・放送", new string[] { "配信", "ライブ配信", "生配信", "生放送", "放送", "実況", "ゲーム実況", "配信準備", "stream", "ツイキャス", "twitch" }),
		new EntryIcon("sports", "\uE726", "運動", new string[] { "運動", "ジム", "筋トレ", "トレーニング", "ランニング", "ジョギング", "マラソン", "部活", "サッカー", "野球", "テニス", "バスケ", "バレー", "バドミントン", "卓球", "水泳", "プール", "ヨガ", "ストレッチ", "ダンス", "体育", "スポーツ", "自転車", "サイクリング", "登山", "ゴルフ", "スキー", "スノボ", "柔道", "剣道", "空手", "試合", "gym", "workout", "run" }),
		new EntryIcon("walk", "\uE805", "散歩", new string[] { "散歩", "ウォーキング", "歩く", "ハイキング", "walk" }),
		new EntryIcon("focus", "\uECAD", "集中・がんばる", new string[] { "集中", "作業時間", "ポモドーロ", "追い込み", "頑張る", "がんばる", "気合", "本気", "集中タイム", "focus" }),
		new EntryIcon("meal", "\uED56", "食事", new string[] { "食事", "ご飯", "ごはん", "朝食", "昼食", "夕食", "夕飯", "晩ご飯", "晩ごはん", "朝ご飯", "朝ごはん", "昼ご飯", "昼ごはん", "ランチ", "ディナー", "飯", "レストラン", "外食", "飲み会", "居酒屋", "焼肉", "ラーメン", "寿司", "弁当", "料理", "自炊", "夜ご飯", "夜ごはん", "lunch", "dinner", "breakfast" }),
		new EntryIcon("cafe", "\uEC32", "カフェ・おやつ", new string[] { "カフェ", "喫茶", "喫茶店", "お茶", "コーヒー", "珈琲", "スタバ", "おやつ", "ティー", "紅茶", "スイーツ", "ケーキ", "モーニング", "cafe", "coffee", "tea" }),
		new EntryIcon("shopping", "\uE7BF", "買い物", new string[] { "買い物", "買い出し", "購入", "買う", "ショッピング", "スーパー", "コンビニ", "ドラッグストア", "通販", "amazon", "アマゾン", "楽天", "注文", "ホームセンター", "百均", "100均", "shopping" }),
		new EntryIcon("sale", "\uE8EC", "セール・売る", new string[] { "セール", "特売", "割引", "クーポン", "ポイント", "福袋", "フリマ", "メルカリ", "出品", "売る", "値下げ", "ブラックフライデー", "sale" }),
		new EntryIcon("delivery", "\uE7B8", "荷物・配達", new string[] { "荷物", "宅配", "配達", "再配達", "受け取り", "発送", "置き配", "梱包", "ゆうパック", "ヤマト", "佐川", "引き取り", "返品", "届く" }),
		new EntryIcon("work", "\uE821", "仕事", new string[] { "仕事", "出勤", "勤務", "会社", "出社", "業務", "残業", "バイト", "アルバイト", "パート", "シフト", "面接", "就活", "転職", "インターン", "営業", "商談", "納品", "決算", "請求", "work", "job" }),
		new EntryIcon("meeting", "\uE716", "会議・人と会う", new string[] { "会議", "ミーティング", "mtg", "meeting", "打ち合わせ", "打合せ", "面談", "定例", "朝礼", "1on1", "zoom", "teams", "オンライン会議", "説明会", "懇談会", "保護者会", "集まり", "委員会", "会う" }),
		new EntryIcon("phone", "\uE717", "電話", new string[] { "電話", "通話", "call", "コール", "折り返し" }),
		new EntryIcon("chat", "\uE8BD", "連絡・チャット", new string[] { "連絡", "チャット", "line", "ライン", "slack", "discord", "dm", "返事" }),
		new EntryIcon("mail", "\uE715", "メール・手紙", new string[] { "メール", "mail", "手紙", "返信", "郵便", "年賀状", "投函", "はがき", "ハガキ" }),
		new EntryIcon("megaphone", "\uEC24", "告知・SNS", new string[] { "告知", "宣伝", "広報", "募集", "発信", "投稿", "sns", "ツイート", "インスタ", "tiktok", "選挙", "演説", "お知らせ作成" }),
		new EntryIcon("document", "\uE8A5", "書類・手続き", new string[] { "書類", "レポート", "作文", "論文", "卒論", "原稿", "執筆", "日記", "記事", "ブログ", "申請", "手続き", "届け出", "契約", "確定申告", "申込", "申し込み", "履歴書", "エントリーシート", "提出", "印刷" }),
		new EntryIcon("checklist", "\uE9D5", "やること・準備", new string[] { "やること", "todo", "タスク", "リスト", "チェックリスト", "準備", "持ち物", "支度", "荷造り", "段取り", "整頓" }),
		new EntryIcon("travel", "\uE709", "旅行", new string[] { "旅行", "旅", "出張", "飛行機", "フライト", "空港", "帰省", "観光", "ホテル", "温泉", "海外", "修学旅行", "遠足", "trip", "travel" }),
		new EntryIcon("car", "\uE804", "車", new string[] { "車", "運転", "ドライブ", "送迎", "お迎え", "タクシー", "車検", "洗車", "ガソリン", "教習所", "drive" }),
		new EntryIcon("train", "\uE7C0", "電車・通勤", new string[] { "電車", "通勤", "通学", "駅", "新幹線", "乗り換え", "移動", "地下鉄", "train" }),
		new EntryIcon("bus", "\uE806", "バス", new string[] { "バス", "高速バス", "夜行バス", "送迎バス", "スクールバス", "バス停", "bus" }),
		new EntryIcon("outing", "\uE707", "お出かけ", new string[] { "お出かけ", "おでかけ", "外出", "出かける", "遊ぶ", "公園", "動物園", "水族館", "遊園地", "博物館", "美術館", "祭り", "花火", "待ち合わせ", "ピクニック", "キャンプ", "海" }),
		new EntryIcon("fun", "\uE76E", "楽しみ・息抜き", new string[] { "楽しみ", "楽しい", "遊び", "息抜き", "気分転換", "お笑い", "漫才", "コント", "バラエティ", "ゆっくり", "ごろごろ", "fun" }),
		new EntryIcon("party", "\uED55", "お祝い・パーティー", new string[] { "誕生日", "誕生会", "パーティー", "記念日", "お祝い", "結婚式", "同窓会", "女子会", "歓迎会", "送別会", "打ち上げ", "オフ会", "クリスマス", "正月", "party", "birthday" }),
		new EntryIcon("friends", "\uEBDA", "友達・家族", new string[] { "友達", "友人", "家族", "親", "おばあちゃん", "おじいちゃん", "親戚", "みんな", "friend", "family" }),
		new EntryIcon("pet", "\uF1AD", "ペット", new string[] { "ペット", "犬", "猫", "ねこ", "いぬ", "わんこ", "にゃんこ", "動物病院", "トリミング", "エサ", "餌", "えさやり", "猫砂", "pet", "dog", "cat" }),
		new EntryIcon("plant", "\uEC0A", "植物・庭", new string[] { "水やり", "植物", "花", "ガーデニング", "家庭菜園", "観葉植物", "草むしり", "庭", "畑", "植える", "種まき", "芝刈り", "盆栽", "plant", "garden" }),
		new EntryIcon("health", "\uE95E", "病院・健康", new string[] { "病院", "通院", "診察", "歯医者", "歯科", "眼科", "皮膚科", "内科", "健康診断", "健診", "検診", "薬", "予防接種", "ワクチン", "整体", "マッサージ", "リハビリ", "治療", "体調", "検査", "クリニック", "薬局", "健康" }),
		new EntryIcon("fever", "\uE9CA", "体温・風邪", new string[] { "発熱", "微熱", "熱が", "熱っぽい", "風邪", "体温", "検温", "インフル", "インフルエンザ", "コロナ", "体調不良", "寝込む" }),
		new EntryIcon("beauty", "\uE734", "美容", new string[] { "美容院", "美容室", "床屋", "ヘアカット", "散髪", "カット", "ネイル", "エステ", "美容", "スキンケア", "メイク" }),
		new EntryIcon("home", "\uE80F", "家事", new string[] { "家事", "掃除", "洗濯", "片付け", "片づけ", "整理", "皿洗い", "ゴミ", "ごみ", "ゴミ出し", "布団", "模様替え", "引っ越し", "帰宅", "実家", "留守番", "掃除機", "home" }),
		new EntryIcon("wake", "\uED39", "起きる", new string[] { "起きる", "起床", "目覚まし", "早起き", "寝起き", "朝起き", "朝活", "wake", "起きた" }),
		new EntryIcon("sleep", "\uE708", "寝る・休む", new string[] { "睡眠", "寝る", "就寝", "昼寝", "仮眠", "休憩", "休み", "休息", "休日", "休暇", "リラックス", "お風呂", "風呂", "入浴", "シャワー", "おやすみ", "sleep", "break" }),
		new EntryIcon("weather", "\uE753", "天気", new string[] { "天気", "天気予報", "雨", "雪", "台風", "傘", "晴れ", "梅雨", "雪かき", "weather" }),
		new EntryIcon("money", "\uE8C7", "お金・支払い", new string[] { "支払い", "支払", "振込", "振り込み", "お金", "家計簿", "給料", "給与", "引き落とし", "税金", "保険", "家賃", "請求書", "投資", "口座", "予算", "精算", "経費", "pay" }),
		new EntryIcon("chart", "\uE9D2", "分析・記録", new string[] { "分析", "集計", "データ", "グラフ", "統計", "売上", "成績", "記録", "ダッシュボード", "kpi", "体重", "レビュー" }),
		new EntryIcon("art", "\uE790", "絵・創作", new string[] { "絵", "イラスト", "お絵描き", "お絵かき", "デザイン", "工作", "手芸", "裁縫", "編み物", "書道", "習字", "美術", "図工", "創作", "ハンドメイド", "3d", "blender", "figma", "photoshop", "色塗り", "スケッチ", "art" }),
		new EntryIcon("photo", "\uE722", "写真", new string[] { "写真", "撮影", "カメラ", "証明写真", "プリクラ", "現像", "photo" }),
		new EntryIcon("language", "\uF2B7", "語学", new string[] { "英語", "英会話", "英検", "toeic", "toefl", "中国語", "韓国語", "フランス語", "ドイツ語", "スペイン語", "語学", "留学", "外国語", "翻訳", "duolingo", "english" }),
		new EntryIcon("math", "\uE8EF", "計算・数学", new string[] { "数学", "算数", "計算", "簿記", "会計", "math" }),
		new EntryIcon("repair", "\uE90F", "修理・設定", new string[] { "修理", "点検", "メンテナンス", "設定", "修正", "工事", "修繕", "組み立て", "diy", "整備", "交換", "インストール", "セットアップ", "アップデート" }),
		new EntryIcon("speech", "\uE720", "発表・録音", new string[] { "発表", "プレゼン", "スピーチ", "講演", "録音", "朗読", "司会" }),
		new EntryIcon("goal", "\uE7C1", "目標・締め切り", new string[] { "目標", "計画", "大会", "本番", "期限", "締め切り", "締切", "〆切", "デッドライン", "ゴール", "達成", "習慣", "deadline" }),
		new EntryIcon("favorite", "\uEB51", "推し・好きなこと", new string[] { "推し", "推し活", "握手会", "ファンミ", "グッズ", "応援", "ボランティア", "趣味" }),
		new EntryIcon("idea", "\uEA80", "アイデア・考える", new string[] { "アイデア", "アイディア", "考える", "企画", "ブレスト", "思考", "構想", "idea" }),
		new EntryIcon("puzzle", "\uEA86", "パズル・謎解き", new string[] { "パズル", "クイズ", "謎解き", "脱出ゲーム", "ルービック" }),
		new EntryIcon("website", "\uEB41", "サイト・ネット", new string[] { "web", "サイト", "ホームページ", "ブラウザ", "検索", "ネットサーフィン", "ウェブ", "url", "website" }),
		new EntryIcon("cloud", "\uEBC3", "クラウド・同期", new string[] { "クラウド", "同期", "googleドライブ", "onedrive", "dropbox", "アップロード", "cloud" }),
		new EntryIcon("network", "\uE957", "ネット回線・wi-fi", new string[] { "wifi", "wi-fi", "ルーター", "回線", "通信", "プロバイダ", "光回線" }),
		new EntryIcon("hardware", "\uE950", "パーツ・電子工作", new string[] { "自作pc", "電子工作", "基板", "arduino", "raspberry", "ラズパイ", "パーツ", "はんだ", "cpu", "gpu" }),
		new EntryIcon("lock", "\uE72E", "パスワード・防犯", new string[] { "パスワード", "セキュリティ", "鍵", "戸締まり", "戸締り", "ロック", "暗証番号", "二段階認証" }),
		new EntryIcon("safety", "\uE83D", "防災・安全", new string[] { "防災", "避難訓練", "避難", "防犯", "安全", "ウイルス対策", "非常食", "地震" }),
		new EntryIcon("urgent", "\uE945", "急ぎ", new string[] { "急ぎ", "至急", "緊急", "大至急", "速攻", "急用", "urgent", "asap" }),
		new EntryIcon("reservation", "\uEC92", "予約", new string[] { "予約", "アポ", "アポイント", "予約確認", "予約日", "キャンセル待ち", "抽選" }),
		new EntryIcon("stopwatch", "\uE916", "計測・タイム", new string[] { "ストップウォッチ", "タイム計測", "計測", "記録会", "タイムアタック", "rta", "測定" }),
		new EntryIcon("lookback", "\uE81C", "振り返り", new string[] { "振り返り", "反省", "反省会", "思い出", "週次レビュー", "月次レビュー" }),
		new EntryIcon("look", "\uE7B3", "見学・下見", new string[] { "見学", "下見", "内見", "内覧", "観察", "視察", "見守り", "オープンキャンパス" }),
		new EntryIcon("consult", "\uED15", "相談・質問", new string[] { "相談", "カウンセリング", "質問", "問い合わせ", "窓口", "サポート", "質問会" }),
		new EntryIcon("talk", "\uE8F2", "おしゃべり", new string[] { "雑談", "おしゃべり", "話し合い", "会話", "世間話", "通話会", "飲みながら話す" }),
		new EntryIcon("survey", "\uEADF", "アンケート・調査", new string[] { "アンケート", "調査", "投票", "リサーチ", "フォーム", "回答" }),
		new EntryIcon("thanks", "\uE8E1", "お礼・感謝", new string[] { "お礼", "感謝", "ありがとう", "いいね", "ほめる", "褒める", "お返し" }),
		new EntryIcon("love", "\uEB52", "デート・恋人", new string[] { "デート", "恋人", "彼女", "彼氏", "告白", "好きな人", "バレンタイン", "ホワイトデー", "記念日デート" }),
		new EntryIcon("kids", "\uED53", "子ども・育児", new string[] { "子ども", "子供", "赤ちゃん", "育児", "保育園", "幼稚園", "寝かしつけ", "授乳", "おむつ", "子育て" }),
		new EntryIcon("fashion", "\uE719", "服・ファッション", new string[] { "服", "洋服", "ファッション", "ユニクロ", "試着", "コーデ", "古着", "靴", "衣替え" }),
		new EntryIcon("library", "\uE8F1", "図書館・本屋", new string[] { "図書館", "本屋", "書店", "本棚", "古本", "返却", "貸出" }),
		new EntryIcon("bank", "\uE825", "銀行・役所", new string[] { "銀行", "atm", "郵便局", "役所", "市役所", "区役所", "窓口手続き", "住民票", "マイナンバー" }),
		new EntryIcon("certificate", "\uEB95", "資格・合格", new string[] { "資格", "検定", "免許", "合格", "合格発表", "表彰", "賞状", "卒業", "修了" }),
		new EntryIcon("measure", "\uEB3C", "設計・製図", new string[] { "設計", "製図", "図面", "採寸", "寸法", "cad", "間取り" }),
		new EntryIcon("inventory", "\uEE6F", "在庫・検品", new string[] { "在庫", "棚卸し", "棚卸", "検品", "バーコード", "入荷", "出荷" }),
		new EntryIcon("filming", "\uE714", "撮影・ビデオ通話", new string[] { "動画撮影", "撮影会", "vlog", "ビデオ通話", "ビデオカメラ", "facetime", "収録" }),
		new EntryIcon("bell", "\uEA8F", "通知・アラーム", new string[] { "アラーム", "通知", "お知らせ", "ベル", "呼び出し", "チャイム", "当番" }),
		new EntryIcon("clock", "\uE823", "時間・リマインド", new string[] { "リマインド", "タイマー", "時間", "待つ" }),
		new EntryIcon("check", "\uE73A", "確認・チェック", new string[] { "確認", "チェック", "見直し", "check" }),
		new EntryIcon("calendar", "\uE787", "予定", new string[] { "予定" })
	};

	/// <summary>
	/// This is built from All in a static initializer, so it has to stay declared after All. Static
	/// field initializers run in textual order, and if this were moved above, ToDictionary would
	/// see a null array. Each icon's keywords are normalized once here, so Auto only normalizes the
	/// title on each call. For example, ポモドーロ is stored as ぽもどーろ, and coding stays as it is.
	/// </summary>
	private static readonly Dictionary<EntryIcon, string[]> normalized = All.ToDictionary(icon => icon, icon => icon.Words.Select(Normalize).ToArray());

	/// <summary>
	/// Looks up the icon with the given key, or null when there is no such icon.
	/// </summary>
	public static EntryIcon Find(string key) {
		// The scan follows the order of All and returns the first icon whose key is equal by
		// ordinal, case sensitive comparison, so Study finds nothing. A null key returns null
		// without scanning.
		return key == null ? null : All.FirstOrDefault(icon => icon.Key == key);
	}

	/// <summary>Lower cases and folds katakana into hiragana so both sides compare.</summary>
	internal static string Normalize(string text) {
		// Null becomes an empty string. NFKC folding turns full width latin letters and digits
		// into plain ASCII and half width katakana into full width before lower casing, so text
		// typed at any width reaches one form; for example, full width ＰＣ becomes pc.
		char[] letters = (text ?? "").Normalize(NormalizationForm.FormKC).ToLowerInvariant().ToCharArray();
		for (int index = 0; index < letters.Length; index++) {
			// The range U+30A1 to U+30F6 is full width katakana from small a to small ke, and
			// subtracting 0x60 lands on the matching hiragana, so カ (U+30AB) becomes か (U+304B).
			// The prolonged sound mark ー (U+30FC) lies outside the range and stays unchanged,
			// which is why titles and keywords must both pass through this same method.
			if (letters[index] >= 0x30A1 && letters[index] <= 0x30F6) letters[index] = (char) (letters[index] - 0x60);//katakana to hiragana
		}
		// The result keeps the length of the NFKC form, and that is the length Auto compares
		// keywords by.
		return new string(letters);
	}

	/// <summary>True for letters and digits of basic latin only.</summary>
	private static bool IsAsciiWord(char value) {
		// Kana and kanji return false, so they never count as a word edge; a Japanese character
		// right after an English keyword does not block the match, as in gitで.
		return value < 128 && char.IsLetterOrDigit(value);
	}

	/// <summary>
	/// True when the word occurs in the text as its own term. English words are
	/// kept whole boundary to boundary so the git keyword does not turn up inside
	/// digital, while Japanese words match anywhere in the text.
	/// </summary>
	private static bool Contains(string text, string word) {
		// Without this check, an empty keyword would be found at position 0, and the edge tests
		// below would read word[0].
		if (word.Length == 0) return false;
		// Only keywords made entirely of ASCII characters get the whole word check; a single non
		// ASCII character, as in pc作業, makes the keyword a plain substring match.
		bool fullText = word.All(c => c < 128);
		// Each occurrence is tried in turn, restarting one character past the last start, so a
		// rejected hit inside a longer word does not hide a later standalone one. In digital git,
		// git at position 2 is rejected, and the search goes on to accept it at position 8.
		for (int position = text.IndexOf(word, StringComparison.Ordinal); position >= 0; position = text.IndexOf(word, position + 1, StringComparison.Ordinal)) {
			// A non ASCII keyword accepts its first occurrence, whatever surrounds it.
			if (!fullText) return true;
			// An edge only blocks when both the neighbouring title character and the keyword's own
			// end character are ASCII letters or digits. Punctuation at a keyword's end therefore
			// leaves that side open: c#er still matches c#, because # is not a word character.
			bool leftEdge = position > 0 && IsAsciiWord(text[position - 1]) && IsAsciiWord(word[0]);
			bool rightEdge = position + word.Length < text.Length && IsAsciiWord(text[position + word.Length]) && IsAsciiWord(word[word.Length - 1]);
			// Both sides must be free. For run inside running, the right neighbour n blocks the
			// hit; in run! the hit passes.
			if (!leftEdge && !rightEdge) return true;
		}
		// This is reached when the keyword never occurs, or when every occurrence sat inside a
		// longer ASCII word.
		return false;
	}

	/// <summary>
	/// Picks the icon whose keyword is the longest one found in the title, for
	/// example 週次レビュー goes to the look back icon before the bare レビュー icon.
	/// Returns null when no keyword matches.
	/// </summary>
	public static EntryIcon Auto(string title) {
		// A null title normalizes to an empty string, in which no keyword can be found, so the
		// result is null.
		string text = Normalize(title);
		EntryIcon best = null;
		// Starting at zero lets any non empty keyword count as the first match.
		int bestLength = 0;
		foreach (EntryIcon icon in All) {
			foreach (string word in normalized[icon]) {
				// The length test runs first and is strict, so a keyword no longer than the
				// current best is skipped without searching. On equal length, the icon earlier in
				// All keeps the place: a title holding both 会議 and 電話, two characters each, gets
				// the meeting icon because meeting is listed before phone.
				if (word.Length > bestLength && Contains(text, word)) {
					best = icon;
					// Recording the length lets a later, longer keyword take over. For example,
					// 週次レビュー (six characters) replaces レビュー (four characters) of the chart icon,
					// even though chart comes first in All.
					bestLength = word.Length;
				}
			}
		}
		// Null means no keyword matched, and For returns that null as well.
		return best;
	}

	/// <summary>
	/// The icon the entry really carries: a hand picked key wins, a missing or
	/// unknown key falls back to the automatic choice, and 'none' picks nothing.
	/// </summary>
	public static EntryIcon For(Entry entry) {
		// A null entry and the exact key none both give null before any lookup. The comparison is
		// case sensitive, so None counts as an unknown key and falls through to the title match.
		if (entry == null || entry.Icon == NoneKey) return null;
		// A stored key that names an icon wins even when the title suggests another. For a null,
		// empty or unknown key, Find returns null and the title decides, which can itself give
		// null.
		return Find(entry.Icon) ?? Auto(entry.Title);
	}
}

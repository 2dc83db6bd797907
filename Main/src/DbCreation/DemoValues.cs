/*
 * Supplies random and fixed sample values for demo data. These include Japanese customer names
 * with optional romanized email addresses, zip codes, building and room strings, and a fixed set
 * of destination groups. Callers pass their own System.Random, so the output is reproducible for a
 * seeded instance. The destination groups are built once by the static initializer, which also
 * advances DestGroupIdMax.
 */
using System.Linq;
using Main.Cti;
using Main.Cti.DestGroup;
using UiSupporting;

namespace Main.DbCreation {
    public static class DemoValues {
        /// <summary>
        /// Must stay declared above DestGroupInfos: static initializers run in text order, so this
        /// is 0 before CreateDestGroup increments it, and it ends at 5 after the five groups.
        /// </summary>
        public static int DestGroupIdMax { get; private set; } = 0;
        /// <summary>
        /// Full-width digits used to build room numbers.
        /// </summary>
        private static readonly char[] Digits=new []{'０', '１' ,'２' ,'３' ,'４' ,'５' ,'６' ,'７' ,'８' ,'９' };

        /// <summary>
        /// Returns [name, email, gender]. Example: i=0, j=1, k=0 gives "阿部 愛" and, on a coin flip
        /// of Next(2)==0, "ai.abe{0}@" plus a domain. The email is "" otherwise. The {0} is left in
        /// for a later string.Format. gender is genderValues[j], so its order must match
        /// Firstnames' groups. A null genderValues yields "" via interpolation.
        /// </summary>
        public static string[] GetCustomer(System.Random random,object[] genderValues) {
            var i = random.Next(Surnames.Length);
            var j = random.Next(Firstnames.Length);
            var k = random.Next(Firstnames[j].Length);
            var name = Surnames[i][0] + " " + Firstnames[j][k][0];
            var email = "";
            if(random.Next(2)==0) {
                var h = random.Next(EmailDomains.Length);
                email = Firstnames[j][k][1] + "." + Surnames[i][1] + "{0}@" + EmailDomains[h];
            }
            var gender= genderValues?[j];
            return new[]{name,email,$"{gender}"};
        }

        public static string GetZipCode(System.Random random) {
            var i= random.Next(ZipCodes.Length);
            return ZipCodes[i];
        }

        public static string GetBuildingAndRoom(System.Random random) {
            // Next(1,10) excludes 10, so each outer digit is １ to ９ and the middle one is always
            // ０, giving rooms such as ３０７.
            var room = $"{Digits[random.Next(1,10)]}０{Digits[random.Next(1,10)]}";
            var i = random.Next(Buildings.Length);
            return Buildings[i] + room;
        }

        public static string[] GetShopNames() {
            // Only names containing 店 qualify, which gives the first three groups. 採用回線 does not
            // qualify, and the null-named group is excluded by IsShopName's null check.
            return DestGroupInfos.Where(info => info.IsShopName()).Select(info=>info.Item.GroupName).ToArray();
        }
        
        //----------------

        private static DestGroupInfo CreateDestGroup(string name,string detail , string displayName = null) {
            // Pre-increment makes ids start at 1, and the same id picks the popup color from
            // PaletteColors.
            var id = ++DestGroupIdMax;
            return new DestGroupInfo() {
                DisplayName = displayName ?? name ,
                Item  = new DestGroupItem() {
                    GroupId = id,GroupName = name, Detail = detail ,SaveHistory = true,PopupColorCode = DestGroupViewRecord.PaletteColors[id].GetColorCode() 
                }
            };
        }
        /// <summary>
        /// The fifth entry has a null GroupName, so IsValidSetting is false for it. Its DisplayName
        /// comes from the explicit argument, because the name fallback applies only when
        /// displayName is null.
        /// </summary>
        public static readonly DestGroupInfo[] DestGroupInfos = new[] {
            CreateDestGroup("東京本店", "0311111111"),
            CreateDestGroup("大阪支店", "0622222222"),
            CreateDestGroup("福岡支店", "0923333333"),
            CreateDestGroup("採用回線", "COM1","接続ポート1 (採用回線)"),
            CreateDestGroup(null, "COM2","接続ポート2"),
        };

        /// <summary>
        /// Each entry is [kanji, romanization]. Index 0 becomes part of the display name and index
        /// 1 becomes part of the email.
        /// </summary>
        public static readonly string[][] Surnames = new[] {
            new[] { "阿部","abe"   },
            new[] { "橋本","hashimoto" },
            new[] { "林","hayashi" },
            new[] { "池田","ikeda"  },
            new[] { "井上","inoue" },
            new[] { "石井","ishii" },
            new[] { "石川","ishikawa" },
            new[] { "伊藤","ito"   },
            new[] { "加藤","kato"  },
            new[] { "木村","kimura" },
            new[] { "小林","kobayashi" },
            new[] { "松本","matsumoto" },
            new[] { "森","mori"  },
            new[] { "中島","nakajima" },
            new[] { "中村","nakamura" },
            new[] { "小川","ogawa" },
            new[] { "斎藤","saito"  },
            new[] { "佐々木","sasaki" },
            new[] { "佐藤","sato" },
            new[] { "清水","shimizu" },
            new[] { "鈴木","suzuki" },
            new[] { "高橋","takahashi" },
            new[] { "田中","tanaka" },
            new[] { "渡辺","watanabe" },
            new[] { "山田","yamada" },
            new[] { "山口","yamaguchi" },
            new[] { "山本","yamamoto" },
            new[] { "山下","yamashita" },
            new[] { "山崎","yamazaki" },
            new[] { "吉田","yoshida" },
        };

        /// <summary>
        /// Indexed [group][entry][kanji or romanization]. The outer index also selects the gender
        /// value in GetCustomer, with group 0 marked 男 and group 1 marked 女.
        /// </summary>
        public static readonly string[][][] Firstnames = new [] {
            new [] { // 男
                new[] { "大輔","daisuke" },
                new[] { "大翔","hirotp" },
                new[] { "健太","kenta" },
                new[] { "誠","makoto" },
                new[] { "直樹","naoki" },
                new[] { "修","osamu" },
                new[] { "蓮","ren" },
                new[] { "亮","ryo" },
                new[] { "茂","shigeru" },
                new[] { "翔","sho" },
                new[] { "翔太","shota" },
                new[] { "颯太","sota" },
                new[] { "隆","takashi" },
                new[] { "拓海","takumi" },
                new[] { "拓也","takuya" },
                new[] { "達也","tatuya" },
                new[] { "徹","toru" },
                new[] { "剛","tsuyoshi" },
                new[] { "雄太","yuta" },
                new[] { "豊","yutaka" },
            },
            new [] { // 女
                new[] { "愛","ai" },
                new[] { "明美","akemi" },
                new[] { "彩","aya" },
                new[] { "陽菜","hina" },
                new[] { "恵子","keiko" },
                new[] { "久美子","kumiko" },
                new[] { "美穂","miho" },
                new[] { "美咲","misaki" },
                new[] { "美智子","mishiko" },
                new[] { "七海","nanami" },
                new[] { "成美","narumi" },
                new[] { "凛","rin" },
                new[] { "理恵","ritee" },
                new[] { "幸子","sachiko" },
                new[] { "さくら","sakura" },
                new[] { "沙織","saori" },
                new[] { "智子","tomoko" },
                new[] { "陽子","yoko" },
                new[] { "裕子","yuko" },
                new[] { "由美子","yumiko" }
            }
        };
        
        /// <summary>
        /// Private, and read only by GetCustomer when it builds an email.
        /// </summary>
        private static readonly string[] EmailDomains = new[]{
            "gmail.com","infoseek.jp","mail.goo.ne.jp","yahoo.co.jp"
        };
        
        /// <summary>
        /// 日本の郵便番号の一部。
        /// </summary>
        public static readonly string[] ZipCodes = new[] {
            "1030027" ,
            "1030028" ,
            "1040031" ,
            "1040045" ,
            "1040052" ,
            "1040054" ,
            "1040061" ,
            "1050001" ,
            "1050004" ,
            "1050011" ,
            "1050013" ,
            "1050021" ,
            "1050023" ,
            "1060031" ,
            "1060032" ,
            "1060045" ,
            "1070052" ,
            "1070061" ,
            "1070062" ,
            "1080023" ,
            "1080071" ,
            "1080074" ,
            "1080075" ,
            "1100005" ,
            "1100006" ,
            "1110053" ,
            "1120003" ,
            "1120004" ,
            "1130033" ,
            "1130034" ,
            "1140004" ,
            "1140012" ,
            "1150043" ,
            "1150045" ,
            "1160002" ,
            "1160003" ,
            "1160013" ,
            "1200001" ,
            "1200021" ,
            "1200023" ,
            "1210011" ,
            "1230854" ,
            "1230874" ,
            "1240005" ,
            "1250041" ,
            "1300001" ,
            "1300002" ,
            "1300004" ,
            "1320001" ,
            "1320021" ,
            "1340003" ,
            "1400001" ,
            "1400014" ,
            "1410032" ,
            "1430002" ,
            "1430004" ,
            "1430026" ,
            "1500001" ,
            "1500002" ,
            "1500012" ,
            "1500031" ,
            "1500046" ,
            "1500047" ,
            "1540001" ,
            "1540015" ,
            "1540017" ,
            "1570061" ,
            "1570063" ,
            "1570066" ,
            "1580082" ,
            "1580094" ,
            "1580097" ,
            "1600021" ,
            "1600023" ,
            "1620051" ,
            "1640001" ,
            "1640012" ,
            "1650035" ,
            "1660003" ,
            "1670021" ,
            "1680065" ,
            "1680082" ,
            "1690072"
        };

        /// <summary>
        /// Prefixes for GetBuildingAndRoom, which appends a three-digit room number.
        /// </summary>
        public static readonly string[] Buildings = new[]{
            "○○マンション","○×マンション","××マンション","△△マンション",
            "□○マンション","☆☆マンション","▽▽マンション","◇◇マンション",
            "○☆マンション","△▽マンション","◇×マンション"
        };

        /// <summary>
        /// Public pool of sample project names; nothing in this class reads it.
        /// </summary>
        public static readonly string[] ProjectNames = new [] {
            "木造改築" , "台所のリフォーム" , "外壁塗装" , "ベランダ改修" ,
            "間取り変更" , "床張り替え" , "クロス張り替え" , "天井張り替え" ,
            "玄関ドア取り替え" , "トイレ改修" , "バリアフリー化" , "ハウスクリーニング",
        };
        
        /// <summary>
        /// Public pool of sample comment texts; nothing in this class reads it either.
        /// </summary>
        public static readonly string[] ProjectComments = new [] {
            "メールを送った。" , "FAXを送った。" , "資料を郵送した。" , "電話で説明した。" , "アンケートが返って来た。" , 
        };
    }
}

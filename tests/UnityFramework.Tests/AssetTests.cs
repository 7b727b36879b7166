/*
 * Tests asset loading through ResourcesManager. Each test writes plain files into a Scene, queues
 * AssetItems, and steps frames until the finish callbacks have fired. Finished records every
 * callback as bundle:stage:parameter, so the asserts check order, outcome and custom parameter
 * together. The tests cover Resources loading, bundle dependency holds, the two-at-a-time load
 * limit with a missing bundle, and XML rows passed to a DataBasicXml subclass.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using Xunit;

namespace UnityFramework.Tests
{
    public class RowIds : DataBasicXml
    {
        public readonly List<string> Ids = new List<string>();

        /// <summary>
        /// Called once per row the base class accepts; the test expects only ROW elements, in
        /// document order.
        /// </summary>
        protected override void DataToMyClass(XmlNode childxml)
        {
            Ids.Add(childxml.Attributes["id"].Value);
        }
    }

    public class AssetTests
    {
        private readonly List<string> finished = new List<string>();

        private void Finished(AssetItem item)
        {
            finished.Add(item.AssetBundleName + ":" + item.AssetStage + ":" + item.CurrentCustomParameter1());
        }

        [Fact]
        public void LoadsResourcesItemsAndCallsEachBack()
        {
            using (Scene scene = new Scene())
            {
                // Items set with SetHotUpdate(false) have their files written under
                // dataPath/Resources, while the other tests write under Scene.Bundles.
                foreach (string name in new[] { "ui/a", "ui/b", "fx/c", "fx/d" })
                    Scene.Write(Application.dataPath + "/Resources/" + name + ".txt", name);
                AssetItem ui = new AssetItem("ui", new[] { "a", "b" }).SetHotUpdate(false).SetFinishCallBack(Finished, "first");
                AssetItem fx = new AssetItem("fx", new[] { "c", "d" }).SetHotUpdate(false).SetFinishCallBack(Finished, "second");
                ResourcesManager.Instance.Load(ui);
                ResourcesManager.Instance.Load(fx);

                Assert.True(scene.RunUntil(() => finished.Count == 2));
                // The callbacks must arrive in the order the items were loaded, ui before fx.
                Assert.Equal(new[] { "ui:success:first", "fx:success:second" }, finished);
                Assert.Equal("ui/b", ((TextAsset)ui.AssetObjectDic["b"]).text);
                Assert.Equal("fx/c", ((TextAsset)fx.AssetObjectDic["c"]).text);

                // Loading an item that has already finished must still call its callback again,
                // with the same stage and parameter.
                ResourcesManager.Instance.Load(ui);
                Assert.True(scene.RunUntil(() => finished.Count == 3));
                Assert.Equal("ui:success:first", finished[2]);
            }
        }

        [Fact]
        public void BundleDependenciesAreCountedAndReleased()
        {
            using (Scene scene = new Scene())
            {
                // In this manifest, as the asserts below expect, ui depends on common.
                Scene.Write(Scene.Bundles + "/" + Define_Path.Platform + "/AssetBundleManifest", "ui: common\n");
                Scene.Write(Scene.Bundles + "/ui/panel.txt", "panel");
                Scene.Write(Scene.Bundles + "/common/font.txt", "font");
                AssetBundleManager bundles = AssetBundleManager.Instance;

                AssetItem ui = new AssetItem("ui", "panel").SetFinishCallBack(Finished);
                ResourcesManager.Instance.Load(ui);
                Assert.True(scene.RunUntil(() => finished.Count == 1));
                Assert.Equal("panel", ((TextAsset)ui.AssetObjectDic["panel"]).text);
                Assert.True(bundles.IsAssetBundleDownloaded("ui") && bundles.IsAssetBundleDownloaded("common"));
                // Unloading ui must also release common, because nothing else holds it.
                ResourcesManager.Instance.UnLoad(ui);
                Assert.False(bundles.IsAssetBundleDownloaded("ui") || bundles.IsAssetBundleDownloaded("common"));

                AssetItem common = new AssetItem("common", "font").SetFinishCallBack(Finished);
                ResourcesManager.Instance.Load(ui);
                ResourcesManager.Instance.Load(common);
                Assert.True(scene.RunUntil(() => finished.Count == 3));
                // common is now held twice, by ui and by its own item. Releasing ui drops one hold
                // (2 to 1), so common stays; releasing common drops it to 0.
                ResourcesManager.Instance.UnLoad(ui);
                Assert.False(bundles.IsAssetBundleDownloaded("ui"));
                Assert.True(bundles.IsAssetBundleDownloaded("common"));
                ResourcesManager.Instance.UnLoad(common);
                Assert.False(bundles.IsAssetBundleDownloaded("common"));

                AssetItem again = new AssetItem("ui", "panel").SetFinishCallBack(Finished);
                // Two items for the same ui bundle: both must be unloaded before ui and common go.
                ResourcesManager.Instance.Load(ui);
                ResourcesManager.Instance.Load(again);
                Assert.True(scene.RunUntil(() => finished.Count == 5));
                ResourcesManager.Instance.UnLoad(ui);
                ResourcesManager.Instance.UnLoad(again);
                Assert.False(bundles.IsAssetBundleDownloaded("ui") || bundles.IsAssetBundleDownloaded("common"));
            }
        }

        [Fact]
        public void LoadsWholeBundlesTwoAtATimeAndFailsMissingOnes()
        {
            using (Scene scene = new Scene())
            {
                Scene.Write(Scene.Bundles + "/icons/assets/icons/star.txt", "star");
                Scene.Write(Scene.Bundles + "/icons/assets/icons/moon.txt", "moon");
                // With a null name list the test expects the whole bundle, so star and moon, found
                // under assets/icons, both end up in AssetObjectDic.
                AssetItem icons = new AssetItem("icons", (string[])null).SetFinishCallBack(Finished);
                AssetItem missing = new AssetItem("missing", "x").SetFinishCallBack(Finished);
                AssetItem third = new AssetItem("icons", "star").SetFinishCallBack(Finished);
                ResourcesManager.Instance.Load(new List<AssetItem> { icons, third, missing });

                // After one frame the first two items (icons, then third) are in progress and
                // missing still waits, which is how the test checks the limit of two loads at a
                // time.
                scene.Frames(1, 0.02f);
                Assert.Equal(EASSETSTAGE.loading, third.AssetStage);
                Assert.Equal(EASSETSTAGE.wait, missing.AssetStage);
                Assert.True(scene.RunUntil(() => finished.Count == 3));
                Assert.Contains("missing:fail:", finished);
                Assert.Equal("star", ((TextAsset)icons.AssetObjectDic["star"]).text);
                Assert.Equal("moon", ((TextAsset)icons.AssetObjectDic["moon"]).text);

                finished.Clear();
                // Repeating the same item in one list must still call back once per entry, four
                // times in all.
                ResourcesManager.Instance.Load(new List<AssetItem> { third, third, third, icons });
                Assert.True(scene.RunUntil(() => finished.Count == 4));
            }
        }

        [Fact]
        public void XmlRowsReachTheSubclassInOrder()
        {
            using (new Scene())
            {
                // The NOTE sibling between the two ROW elements must be skipped.
                Scene.Write(Application.dataPath + "/Resources/data/items.xml",
                    "<ROWDATA><ROW id=\"1\"/><NOTE id=\"x\"/><ROW id=\"2\"/></ROWDATA>");
                RowIds rows = new RowIds();
                rows.GetXmlFromPath("items");
                Assert.Equal(new[] { "1", "2" }, rows.Ids);

                RowIds none = new RowIds();
                // A name with no file must yield no rows and must not throw.
                none.GetXmlFromPath("absent");
                Assert.Empty(none.Ids);
            }
        }
    }
}

/*
 * Shows a garment's outfit plan: it loads the saved looks and their image jobs, draws them as a
 * two-column grid of cards, and opens an editor or a status notice for the chosen look. The same
 * class also rates a finished look image with six 1–5 scores, issue flags and a note. Paid gallery
 * actions are gated on the product not being archived and the journal having no error. Style
 * favourites are listed, matched and saved. Handlers capture the garment and `detailRevision` and
 * pass them to `CheckOwnership` after awaits.
 */
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AIVideoStudio.Core;
using AIVideoStudio.Core.Services;
using System.Text.Json;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Returns the `looks` array as cloned elements, which stay usable after their parent
        /// document is gone. Any other shape, including a missing key or a non-array value, gives
        /// an empty array. It is also used to unpack the child-image response.
        /// </summary>
        private static JsonElement[] DirectorLooks(JsonElement value) =>
            value.ValueKind == JsonValueKind.Object &&
            value.TryGetProperty("looks", out var looks) &&
            looks.ValueKind == JsonValueKind.Array
                ? [.. looks.EnumerateArray().Select(x => x.Clone())]
                : [];

        /// <summary>
        /// A child image job blocks a new job for its look unless it failed and can be redone. For
        /// example, a FAILED child with a usage id and `retryable` false still blocks. A FAILED
        /// child with no usage id, or with `retryable` true, does not. Values are compared as
        /// strings, so both casings of true are accepted.
        /// </summary>
        private static bool DirectorChildBlocks(JsonElement child) =>
            S(child, "state") != "FAILED" ||
            (S(child, "usage_id") is not ("" or "null") &&
             S(child, "retryable") is not ("True" or "true"));

        /// <summary>
        /// Keeps reopening the plan dialog until the window goes inactive, the garment changes or
        /// the detail revision moves on. Each pass re-fetches the session and the child jobs, so a
        /// reopened dialog shows current image states.
        /// </summary>
        private async Task ShowDirectorSession(DirectorSessionDraft draft, long version)
        {
            while (Active && garment == draft.Garment && detailRevision == version)
            {
                var session = await client.GetDirectorSessionAsync(draft.Garment, draft.Operation, lifetime.Token);
                CheckOwnership(draft.Garment, version);
                // The session must belong to the draft's operation; a mismatch aborts with an
                // exception instead of showing another plan.
                if (S(session, "operation_id") != draft.Operation)
                {
                    throw new InvalidOperationException("方案响应与原任务编号不一致。");
                }
                var looks = DirectorLooks(session);
                var children = DirectorLooks(await client.GetDirectorLooksAsync(
                    draft.Garment, draft.Operation, lifetime.Token));
                CheckOwnership(draft.Garment, version);
                // With no looks there is nothing to select. Returning here also stops
                // `looks[choice.SelectedIndex]` below from indexing an empty array.
                if (looks.Length == 0)
                {
                    status.Text = "原方案尚未返回可编辑内容，请稍后查询。";
                    return;
                }

                var choice = new ComboBox
                {
                    Name = "GarmentDirectorLookPicker",
                    ItemsSource = looks.Select(l => "Look " + S(l, "index") + " · " + S(l, "concept")).ToArray(),
                    SelectedIndex = 0,
                };
                var details = Text("", 14, "#F2F3F5");
                details.Name = "GarmentDirectorLookDetails";
                // Rebuilds the detail text from the look picked in the combo box. A look without
                // `body_fit_constraints` passes a default element, which `ReadableDirectorValue`
                // renders as its "unspecified" text.
                void ShowDetails()
                {
                    var look = looks[choice.SelectedIndex];
                    details.Text =
                        "搭配依据：" + ReadableDirectorValue(look.TryGetProperty("body_fit_constraints", out var fit) ? fit : default) + "\n" +
                        "人工确认：" + S(look, "human_review_state") + "\n" +
                        "修改说明：" + S(look, "modification_history");
                }
                choice.SelectionChanged += (_, _) => ShowDetails();
                ShowDetails();
                var planGrid = new Grid { Name = "GarmentDirectorPlanGrid", ColumnSpacing = 10, RowSpacing = 10, ColumnDefinitions = new ColumnDefinitions("*,*") };
                var cards = new List<Button>();
                for (var i = 0; i < looks.Length; i++)
                {
                    var index = i;
                    var look = looks[i];
                    // The card's image state comes from the last child in response order that
                    // matches all of these: the look's index, role `model`, a real `product_id`,
                    // and still blocking. The same test decides after the dialog whether a look
                    // may be generated again.
                    var latestChild = children.LastOrDefault(child =>
                        S(child, "look_index") == S(look, "index") &&
                        S(child, "role_keys") == "model" &&
                        S(child, "product_id") is not ("" or "null") &&
                        DirectorChildBlocks(child));
                    var card = new Button
                    {
                        Name = "GarmentDirectorPlan-" + S(look, "index"),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        Padding = new Thickness(12),
                        Content = Column(
                            Text("Look " + S(look, "index") + " · " + S(look, "concept"), 15, "#F2F3F5"),
                            Text(ReadableDirectorValue(look), 12, "#F2F3F5"),
                            Text("图片状态：" + (latestChild.ValueKind == JsonValueKind.Object ? S(latestChild, "state") : "尚未出图"), 12, "#F2F3F5")),
                    };
                    // Clicking a card only moves the combo selection. Details and card heights
                    // then update through the `SelectionChanged` handlers.
                    card.Click += (_, _) => choice.SelectedIndex = index;
                    // Each row holds two cards, so a new auto row is added on every even index.
                    // Five looks give three rows: cards 0–1 in row 0, 2–3 in row 1, and card 4
                    // alone in row 2, column 0.
                    if (i % 2 == 0)
                    {
                        planGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    }
                    Grid.SetRow(card, i / 2);
                    Grid.SetColumn(card, i % 2);
                    cards.Add(card);
                    planGrid.Children.Add(card);
                }
                // Sizes the cards from the grid's current height minus one row gap, split across
                // two rows. Cards in the selected card's row get double height. For example, a
                // 410-high grid gives 400, so each row is 200, and with selection 3 both cards of
                // row 1 get a `MinHeight` of 400. A negative or out-of-range index changes
                // nothing.
                void EnsureSelectionVisible()
                {
                    var index = choice.SelectedIndex;
                    if (index < 0 || index >= cards.Count)
                    {
                        return;
                    }
                    var rowSpacing = 10;
                    var gridHeight = Math.Max(1, planGrid.Bounds.Height - rowSpacing);
                    var rowHeight = gridHeight / 2;
                    foreach (var (visual, arrangedRow) in cards.Select((card, offset) => (card, offset / 2)))
                    {
                        visual.MinHeight = arrangedRow == index / 2 ? rowHeight * 2 : rowHeight;
                    }
                }
                choice.SelectionChanged += (_, _) => EnsureSelectionVisible();
                EnsureSelectionVisible();
                // Grid bounds are only known after layout, so the heights are recomputed whenever
                // the grid is resized.
                planGrid.SizeChanged += (_, _) => EnsureSelectionVisible();
                EnsureSelectionVisible();
                var body = Column(
                    Text("先检查完整搭配关系，再逐张生成。修改方案不收图片费；人工调整不再进行AI审查。", 13, "#F2F3F5"),
                    choice,
                    planGrid,
                    details);
                // The raw role records are optional in the session and get a collapsible section
                // only when present.
                if (session.TryGetProperty("role_records", out var roleRecords))
                {
                    body.Children.Add(new Expander
                    {
                        Header = "查看原始十角色规划与审查",
                        Content = Text(ReadableDirectorValue(roleRecords), 13, "#F2F3F5"),
                    });
                }
                // Declining the dialog ends the loop. Confirming proceeds only if ownership still
                // holds.
                if (!await Dialog("完整搭配方案", body, "GarmentDirectorEditOpen", "编辑或生成所选 Look"))
                {
                    return;
                }
                CheckOwnership(draft.Garment, version);
                var selected = looks[choice.SelectedIndex];
                // A look whose model image is already submitted and still blocking is not edited
                // again. The status is set, and `continue` reloads and reopens the plan.
                if (children.Any(child =>
                        S(child, "look_index") == S(selected, "index") &&
                        S(child, "role_keys") == "model" &&
                        S(child, "product_id") is not ("" or "null") &&
                        DirectorChildBlocks(child)))
                {
                    status.Text = "这套Look已提交图片任务，请在图库或生成进度查询原任务。";
                    continue;
                }
                // After editing, the loop runs again so the plan reflects the edited look.
                await EditDirectorLook(draft, version, selected);
            }
        }

        /// <summary>
        /// Flattens any JSON value into display text, recursing into arrays and objects one line
        /// per item. Object keys go through `DirectorLabel`, null or absent values become a
        /// placeholder, and numbers and booleans keep their raw JSON text.
        /// </summary>
        private static string ReadableDirectorValue(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Array => string.Join("\n", value.EnumerateArray().Select(ReadableDirectorValue)),
            JsonValueKind.Object => string.Join("\n", value.EnumerateObject().Select(p =>
                DirectorLabel(p.Name) + "：" + ReadableDirectorValue(p.Value))),
            JsonValueKind.Null or JsonValueKind.Undefined => "未指定",
            _ => value.ToString(),
        };

        /// <summary>
        /// Maps known plan and role keys to display labels. An unknown key is shown unchanged.
        /// </summary>
        private static string DirectorLabel(string key) => key switch
        {
            "concept" => "搭配主题",
            "silhouette" => "轮廓",
            "palette" => "配色",
            "layers" => "层次",
            "bottom" => "下装",
            "shoes" => "鞋",
            "bag" => "包",
            "accessories" => "配饰",
            "hair_makeup" => "发妆",
            "body_fit_constraints" => "体型适配",
            "variation_reason" => "区别于其他Look",
            "plan_revision" => "方案版本",
            "manual_adjustment" => "人工调整",
            "presentation_plan" => "出图形式",
            "locked_items" => "锁定单品",
            "style_analyst" => "风格分析",
            "creative_director" => "创意总监",
            "stylist" => "服装搭配",
            "body_fit" => "体型与比例",
            "grooming" => "发型与妆容",
            "art" => "海报美术",
            "photo_light" => "摄影与灯光",
            "color_post" => "色彩与后期",
            "compiler" => "最终出图编排",
            "director_qa" => "总监审查",
            _ => key,
        };

        /// <summary>
        /// Opens the rating dialog for one look image. It does nothing for an empty look id, when
        /// no garment is selected, or while another dialog is open.
        /// </summary>
        private async Task ShowLookFeedback(string look)
        {
            if (look.Length == 0 || garment == null || dialogs.Count != 0)
            {
                return;
            }
            var id = garment;
            var version = detailRevision;
            var snapshot = await client.GetLookFeedbackAsync(id, look, lifetime.Token);
            CheckOwnership(id, version);
            // `found` is true only when the snapshot reports a saved rating. Otherwise every field
            // starts from its default.
            var found = S(snapshot, "found") is "true" or "True";
            var body = Column(Text("评价与这张Look一起保存，修改评价不会再次生成图片。", 13, "#F2F3F5"));
            var choices = new Dictionary<string, ComboBox>();
            var issues = new Dictionary<string, CheckBox>();
            foreach (var (key, label) in new (string, string)[]
            {
                ("product_fidelity", "目标商品是否准确"), ("model_fidelity", "模特是否一致"),
                ("item_fidelity", "搭配品是否一致"), ("flat_lay_completeness", "平铺是否完整"),
                ("text_cleanliness", "是否没有多余文字"), ("aesthetics", "整体美感"),
            })
            {
                // A stored score is clamped to 1–5 before use, and a missing score defaults to 3.
                // The combo index is score minus one, so a stored 7 shows as "5".
                var value = found && snapshot.TryGetProperty("scores", out var scores) &&
                    scores.TryGetProperty(key, out var score) ? Math.Clamp(score.GetInt32(), 1, 5) : 3;
                var choice = new ComboBox
                {
                    Name = "GarmentFeedbackScore-" + key,
                    ItemsSource = Enumerable.Range(1, 5).Select(s => s + " 分").ToArray(),
                    SelectedIndex = value - 1,
                };
                choices[key] = choice;
                body.Children.Add(Column(Text(label, 13, "#F2F3F5"), choice));
            }
            // Saved issue keys become a set, which ticks the matching checkboxes below. With no
            // saved rating, no box is ticked.
            var selected = found && snapshot.TryGetProperty("issues", out var selectedIssues)
                ? selectedIssues.EnumerateArray().Select(v => v.GetString()).ToHashSet() : [];
            foreach (var (key, label) in new (string, string)[]
            {
                ("wrong_product", "商品有误"), ("wrong_model", "人物有误"), ("wrong_item", "搭配品有误"),
                ("missing_flat_lay", "平铺缺件"), ("extra_text", "多出文字"), ("poor_composition", "构图不好"),
                ("other", "其他"),
            })
            {
                var issue = new CheckBox
                {
                    Name = "GarmentFeedbackIssue-" + key,
                    Content = label,
                    IsChecked = selected.Contains(key),
                };
                issues[key] = issue;
                body.Children.Add(issue);
            }
            var comment = new TextBox
            {
                Name = "GarmentFeedbackComment",
                Text = found ? S(snapshot, "comment") : "",
                MaxLength = 500,
                AcceptsReturn = true,
                Watermark = "补充说明",
            };
            body.Children.Add(comment);
            // Saving re-checks ownership, rejects any unselected score, and converts combo indexes
            // back to 1–5 scores. It sends only the keys of ticked issues.
            await Dialog("评价搭配图", body, "GarmentFeedbackSave", "保存评价 · 免费", async () =>
            {
                CheckOwnership(id, version);
                if (choices.Values.Any(c => c.SelectedIndex < 0))
                {
                    throw new InvalidOperationException("请完成六项评分。");
                }
                await client.SaveLookFeedbackAsync(
                    id,
                    look,
                    choices.ToDictionary(c => c.Key, c => c.Value.SelectedIndex + 1),
                    [.. issues.Where(c => c.Value.IsChecked == true).Select(c => c.Key)],
                    comment.Text ?? "",
                    lifetime.Token);
                CheckOwnership(id, version);
                status.Text = "评价已保存。";
            });
        }

        /// <summary>
        /// Hides every style-choice menu and also closes the look gallery menus, so no popup stays
        /// open.
        /// </summary>
        private void CloseStyleChoiceMenus()
        {
            foreach (var menu in styleChoiceMenus)
            {
                menu.Hide();
            }
            CloseLookGalleryMenus();
        }

        /// <summary>
        /// Wraps a paid action so the archive and journal checks run again at click time. The
        /// enabled state set here reflects the product only when the button is built.
        /// </summary>
        private Button PaidGalleryAction(string name, string label, Func<Task> work)
        {
            var button = Action(name, label, async () =>
            {
                CheckProductGeneration();
                await work();
            });
            button.Tag = "paid-generation";
            button.IsEnabled = !Archived(product) && journalError == null;
            return button;
        }

        /// <summary>
        /// Throws before any paid request when ownership fails, the product is archived, or the
        /// journal holds an error. In the last case the journal's own message is shown.
        /// </summary>
        private void CheckProductGeneration()
        {
            CheckOwnership();
            if (Archived(product))
            {
                throw new InvalidOperationException("商品已删除，请先恢复商品；尚未提交生成或收费。");
            }
            if (journalError != null)
            {
                throw new InvalidOperationException(journalError);
            }
        }

        /// <summary>
        /// Switches detail to the generated tab of the given type and leaves the materials view. It
        /// returns a completed task so it can be passed where an async action is expected.
        /// </summary>
        private Task OpenGeneratedTab(string type)
        {
            CheckOwnership();
            generatedTab = type;
            materialsActive = false;
            RenderDetail();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reloads the shared favourites list and redraws the style choices. Cancellation is
        /// ignored silently. Other errors go to the status line only if this view is still active
        /// on the same garment.
        /// </summary>
        private async Task LoadFavorites()
        {
            var id = garment;
            var version = detailRevision;
            try
            {
                var records = await client.ListAsync("style-favorites", lifetime.Token);
                CheckOwnership(id, version);
                favoriteStyles.Clear();
                favoriteStyles.AddRange(records);
                RenderStyleChoices();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                if (Active && garment == id)
                {
                    status.Text = "收藏暂不可用，点击刷新重试：" + error.Message;
                }
            }
        }

        /// <summary>
        /// Finds the saved favourite for a style. It matches the `favorite_id` recorded on the
        /// style's record, or else the favourite created from this garment and style. If neither
        /// matches, it returns a default element.
        /// </summary>
        private JsonElement SavedFavorite(string style)
        {
            var selected = records.FirstOrDefault(x => Id(x) == style);
            var imported = S(P(selected), "favorite_id");
            return favoriteStyles.FirstOrDefault(x =>
                (imported.Length > 0 && S(x, "favorite_id") == imported) ||
                (S(x, "source_garment") == garment && S(x, "source_style") == style));
        }

        /// <summary>
        /// Builds the favourite button for one style. An optional `board` replaces the style in the
        /// button name and in the favourite request.
        /// </summary>
        private Button FavoriteAction(string style, string? board)
        {
            var id = garment;
            var version = detailRevision;
            // Looks up the image for this style inside the record's `images` metadata. Without
            // metadata it yields a default element, whose id is treated as empty.
            JsonElement CurrentImage()
            {
                var current = records.FirstOrDefault(x => Id(x) == style);
                var metadata = P(current);
                return metadata.ValueKind == JsonValueKind.Object && metadata.TryGetProperty("images", out var images)
                    ? images.EnumerateArray().FirstOrDefault(x => S(x, "style") == style)
                    : default;
            }
            var image = Id(CurrentImage());
            var selected = records.FirstOrDefault(x => Id(x) == style);
            var sourceName = S(P(selected), "name");
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                sourceName = "收藏的搭配风格";
            }
            Button? button = null;
            // The click re-checks ownership, then saves the favourite. The status message differs
            // when the service lists missing references. Favourites are then reloaded so the new
            // entry appears.
            button = Action($"GarmentStyleFavorite-{board ?? style}", "☆ 收藏风格", async () =>
            {
                CheckOwnership(id, version);
                var current = records.FirstOrDefault(x => Id(x) == style);
                var currentImage = CurrentImage();
                using var profile = JsonDocument.Parse(
                    S(product, "intelligence_state").ToLowerInvariant() == "ready"
                        ? product.GetProperty("body_profile").GetRawText()
                        : "{}");
                var favorite = await client.FavoriteStyleAsync(id, style, board ?? Id(current), lifetime.Token);
                CheckOwnership(id, version);
                status.Text = favorite.TryGetProperty("missing_references", out var missing) &&
                    missing.ValueKind == JsonValueKind.Array && missing.GetArrayLength() > 0
                    ? "已保存到风格库；当前素材已不可完整复制，复刻时会停止并提示。"
                    : "已保存到风格库（未占用云端生成额度）。";
                await LoadFavorites();
            });
            // Favouriting is only possible once an image exists for the style when the button is
            // built. The tooltip explains why the button is disabled.
            button.IsEnabled = image.Length > 0;
            ToolTip.SetTip(button, image.Length == 0 ? "生成搭配图后可收藏到风格库" : "保存当前搭配图到风格库");
            return button;
        }
    }
}

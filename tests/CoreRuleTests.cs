/*
 * Tests of the rules the jobs rest on: countdown formatting, colour parsing, layout and timer
 * maths, the remote estimators, speed-boost source classification and the effect-state defaults.
 */
using System.Linq;
using EffectTimer.Core;
using Xunit;

namespace EffectTimer.Tests
{
    public sealed class CoreRuleTests
    {
        /// <summary>
        /// Decimal places xUnit rounds both floats to before comparing, so float results such as
        /// 0.69999 still match 0.7.
        /// </summary>
        private const int Precision = 3;

        /// <summary>
        /// Checks each countdown format's rounding at its edges, then that the display key groups
        /// nearby values and that non-positive or non-finite times show nothing.
        /// </summary>
        [Fact]
        public void CountdownFormatterRoundsPerFormatAndHidesNothingLeft()
        {
            // Tenths keeps one decimal below 100 and does not round down there (0.03 gives 0.1,
            // and 99.96 reaches 100, which drops its decimal), but from 100 up it shows the
            // nearest whole second: 123.4 gives 123 while 150.6 gives 151.
            Assert.Equal("123", CountdownFormatter.Format(123.4f, CountdownFormat.Tenths));
            Assert.Equal("151", CountdownFormatter.Format(150.6f, CountdownFormat.Tenths));
            Assert.Equal("100", CountdownFormatter.Format(99.96f, CountdownFormat.Tenths));
            Assert.Equal("99.9", CountdownFormatter.Format(99.9f, CountdownFormat.Tenths));
            Assert.Equal("0.1", CountdownFormatter.Format(0.03f, CountdownFormat.Tenths));
            Assert.Equal("4.5", CountdownFormatter.Format(4.5f, CountdownFormat.Tenths));

            // WholeSeconds rounds up in each asserted case, even 0.01 to 1 and 150.2 to 151.
            Assert.Equal("3", CountdownFormatter.Format(2.1f, CountdownFormat.WholeSeconds));
            Assert.Equal("1", CountdownFormatter.Format(0.01f, CountdownFormat.WholeSeconds));
            Assert.Equal("151", CountdownFormatter.Format(150.2f, CountdownFormat.WholeSeconds));

            // Adaptive shows a decimal only while the value reads under 10: 9.94 gives 9.9, but
            // 9.95 already reads as 10 and 12.3 gives 12.
            Assert.Equal("4.6", CountdownFormatter.Format(4.56f, CountdownFormat.Adaptive));
            Assert.Equal("9.9", CountdownFormatter.Format(9.94f, CountdownFormat.Adaptive));
            Assert.Equal("10", CountdownFormatter.Format(9.95f, CountdownFormat.Adaptive));
            Assert.Equal("12", CountdownFormatter.Format(12.3f, CountdownFormat.Adaptive));

            // 4.51 and 4.54 fall in the same tenth, so Tenths gives them one key.
            Assert.Equal(CountdownFormatter.ComputeDisplayKey(4.51f, CountdownFormat.Tenths), CountdownFormatter.ComputeDisplayKey(4.54f, CountdownFormat.Tenths));
            // NaN, infinity, zero and negatives all count as nothing left: the key is -1 and the
            // WholeSeconds text is empty.
            foreach (float nothing in new[] { float.NaN, float.PositiveInfinity, 0f, -1f })
            {
                Assert.Equal(-1, CountdownFormatter.ComputeDisplayKey(nothing, CountdownFormat.Tenths));
                Assert.Equal(string.Empty, CountdownFormatter.Format(nothing, CountdownFormat.WholeSeconds));
            }
        }

        /// <summary>
        /// Checks that digit strings fall into width buckets by their shape and that each bucket's
        /// sample maps back to it, then the neon core colour.
        /// </summary>
        [Fact]
        public void WidthBucketsMatchTheirSamplesAndNeonCoreLightensTowardWhite()
        {
            // One, two and three whole digits give buckets 0, 1 and 2, one digit with a decimal
            // gives 3, two digits with a decimal give 4, and empty or null give -1.
            Assert.Equal(new[] { 3, 4, 0, 1, 2, -1, -1 }, new[] { "7.3", "12.5", "8", "88", "888", "", null }.Select(CountdownFormatter.GetWidthBucket));
            // Round trip over every bucket from 0 to WidthBucketCount − 1: each sample string must
            // land back in the bucket it was made for.
            for (int bucket = 0; bucket < CountdownFormatter.WidthBucketCount; bucket++)
            {
                Assert.Equal(bucket, CountdownFormatter.GetWidthBucket(CountdownFormatter.GetBucketSampleString(bucket)));
            }

            // Bucket numbers outside that range, below it or equal to the count, give an empty
            // sample.
            Assert.Equal(string.Empty, CountdownFormatter.GetBucketSampleString(-1));
            Assert.Equal(string.Empty, CountdownFormatter.GetBucketSampleString(CountdownFormatter.WidthBucketCount));

            // Each channel moves toward 255 while alpha stays 128: with false, red goes 77 to 162
            // and green 0 to 122, about 48% of the gap; with true, 77 to 139 and 0 to 89, about
            // 35%; blue is already 255.
            var tint = new RgbaColor(77, 0, 255, 128);
            Assert.Equal(new RgbaColor(162, 122, 255, 128), CountdownFormatter.ComputeNeonCoreColor(tint, false));
            Assert.Equal(new RgbaColor(139, 89, 255, 128), CountdownFormatter.ComputeNeonCoreColor(tint, true));
        }

        [Fact]
        public void HexColorParserReadsSixOrEightDigitsAfterHashOnly()
        {
            // Six digits after the hash read as red, green and blue with alpha 255; 0x80 is 128.
            Assert.True(HexColorParser.TryParse("#FF8000", out RgbaColor opaque));
            Assert.Equal(new RgbaColor(255, 128, 0, 255), opaque);
            // Surrounding spaces are trimmed, lower case is accepted, and with eight digits the
            // last pair is alpha, so 0x40 gives 64.
            Assert.True(HexColorParser.TryParse("  #ff800040 ", out RgbaColor translucent));
            Assert.Equal(new RgbaColor(255, 128, 0, 64), translucent);

            // Rejected: three digits, no hash, a 0x prefix after the hash, non-hex digits in any
            // pair, blank and null input; each failure leaves the out colour at its default.
            foreach (string bad in new[] { "#FFF", "FF8000", "#0x1234", "#GGGGGG", "#FF8000GG", "   ", null })
            {
                Assert.False(HexColorParser.TryParse(bad, out RgbaColor color), bad);
                Assert.Equal(default(RgbaColor), color);
            }
        }

        [Fact]
        public void TimerSnapshotCollapsesInvalidInputAndClampsFill()
        {
            // Create keeps a remaining time above the maximum (3 of 2) but clamps the fill to 1,
            // while 1 of 4 fills 0.25.
            TimerSnapshot over = TimerSnapshot.Create(3f, 2f, false);
            Assert.True(over.IsActive);
            Assert.Equal(1f, over.NormalizedRemaining);
            Assert.Equal(3f, over.RemainingSeconds);
            Assert.Equal(0.25f, TimerSnapshot.Create(1f, 4f, true).NormalizedRemaining);

            // NaN or zero remaining, and a zero or infinite maximum, each give an inactive
            // snapshot.
            Assert.False(TimerSnapshot.Create(float.NaN, 2f, false).IsActive);
            Assert.False(TimerSnapshot.Create(0f, 2f, false).IsActive);
            Assert.False(TimerSnapshot.Create(1f, 0f, false).IsActive);
            Assert.False(TimerSnapshot.Create(1f, float.PositiveInfinity, false).IsActive);
        }

        [Fact]
        public void WorldVisibilityCullsFadesAndScalesByDistanceAndOcclusion()
        {
            // Fixed settings for every case: scale falls from 1 to 0.4 between distances 10 and
            // 50, alpha fades between 60 and 80, and occlusion allows 0.2 s before a 0.3 s fade;
            // only distance, screen depth, occlusion and time since visible vary.
            WorldVisibilityResult At(float distance, float screenZ = 5f, bool occluded = false, float sinceVisible = 0f) =>
                LayoutMath.ComputeWorldVisibility(distance, screenZ, 10f, 50f, 0.4f, 60f, 80f, occluded, sinceVisible, 0.2f, 0.3f);

            // Scale at 30 traces as 1 − (30 − 10) / (50 − 10) × (1 − 0.4) = 0.7, and alpha is
            // still full there.
            WorldVisibilityResult near = At(30f);
            Assert.False(near.IsCulled);
            Assert.Equal(0.7f, near.DistanceScale, Precision);
            Assert.Equal(1f, near.Alpha, Precision);
            // Alpha at 70 is halfway through the 60 to 80 fade; at 80 and beyond the result is
            // culled, as it is for a screen depth of 0.05 or a NaN distance.
            Assert.Equal(0.5f, At(70f).Alpha, Precision);
            Assert.True(At(81f).IsCulled);
            Assert.True(At(80f).IsCulled);
            Assert.True(At(30f, screenZ: 0.05f).IsCulled);
            Assert.True(At(float.NaN).IsCulled);

            // Occluded for 0.1 s is inside the 0.2 s allowance, so alpha stays 1; at 0.35 s the
            // fade is (0.35 − 0.2) / 0.3 = 0.5 through, and at 0.6 s it is past 0.2 + 0.3 and
            // culled.
            Assert.Equal(1f, At(30f, occluded: true, sinceVisible: 0.1f).Alpha, Precision);
            Assert.Equal(0.5f, At(30f, occluded: true, sinceVisible: 0.35f).Alpha, Precision);
            Assert.True(At(30f, occluded: true, sinceVisible: 0.6f).IsCulled);

            // Equal fade distances and a zero fade duration are steps, not reversed ones.
            Assert.Equal(1f, LayoutMath.ComputeWorldVisibility(30f, 5f, 10f, 50f, 0.4f, 60f, 60f, true, 0.1f, 0.2f, 0f).Alpha, Precision);
            // Past the 0.2 s allowance at 0.3 s, a zero-length fade culls at once.
            Assert.True(LayoutMath.ComputeWorldVisibility(30f, 5f, 10f, 50f, 0.4f, 60f, 60f, true, 0.3f, 0.2f, 0f).IsCulled);

            // Depth must clear the passed minimum (0.5 fails against 1) and also a floor of its
            // own: 0.03 fails even against 0.01 while 0.06 passes with the default; a NaN
            // coordinate fails.
            Assert.False(LayoutMath.IsValidProjectedScreenPoint(1f, 1f, 0.03f, 0.01f));
            Assert.False(LayoutMath.IsValidProjectedScreenPoint(1f, 1f, 0.5f, 1f));
            Assert.True(LayoutMath.IsValidProjectedScreenPoint(1f, 1f, 0.06f));
            Assert.False(LayoutMath.IsValidProjectedScreenPoint(float.NaN, 1f, 5f));
        }

        [Fact]
        public void LayoutOffsetsAndScalesPlaceRowsColumnsAndBars()
        {
            Assert.Equal(1f, LayoutMath.ComputeWorldDynamicScale(0.05f, 0f, 5f, 0.5f));
            Assert.Equal(0.55f, LayoutMath.ComputeWorldDynamicScale(2f, 1f, 11f, 0.1f, 1.1f), Precision);
            Assert.Equal(0.7f, LayoutMath.ComputeWorldDynamicScale(2.5f, 2f, 2f, 0.5f), Precision);
            Assert.Equal(0.8f, LayoutMath.ComputeWorldDynamicScale(20f, 1f, 11f, 2f, 0.8f), Precision);

            // Slots are centred on zero in steps of width plus gap, 10 + 2 = 12: with 3 slots,
            // slot 0 sits at (0 − 1) × 12 = −12, and a single slot sits at 0.
            Assert.Equal(new[] { -12f, 0f, 12f }, new[] { 0, 1, 2 }.Select(slot => LayoutMath.ComputeWorldHorizontalOffsetX(slot, 3, 10f, 2f)));
            Assert.Equal(0f, LayoutMath.ComputeWorldHorizontalOffsetX(0, 1, 10f, 2f));
            // Vertical offsets step down by the same 12 per slot, so slot 2 is at −24.
            Assert.Equal(-24f, LayoutMath.ComputeWorldVerticalOffsetY(2, 10f, 2f));
            Assert.Equal(-5f, LayoutMath.ComputeWorldSideBarOffsetX(10f, 20f, 0f));
            Assert.Equal(5f, LayoutMath.ComputeWorldSideBarOffsetX(10f, 20f, 3f));
            Assert.Equal(0f, LayoutMath.ComputeWorldSideBarOffsetX(20f, 10f, 3f));

            Assert.Equal(100f - 72f, LayoutMath.ComputeLocalColumnY(100f, 1, 2, 40f, 0.5f, 4f));
            Assert.Equal(100f - 54f, LayoutMath.ComputeLocalColumnBelowFallbackY(100f, 60f, 40f, 1f, 4f));
            // With the third value 120 above the second 80, the anchor moves from 100 to 60, 40
            // less; with 60 below 80, or a negative last value, it stays at 100.
            Assert.Equal(60f, LayoutMath.ComputeLocalBarAnchorX(100f, 80f, 120f, 2f));
            Assert.Equal(100f, LayoutMath.ComputeLocalBarAnchorX(100f, 80f, 60f, 2f));
            Assert.Equal(100f, LayoutMath.ComputeLocalBarAnchorX(100f, 80f, 120f, -1f));

            // Circle alpha is full at the centre pixel and zero at the corner, half at (8, 4) for
            // size 9, and zero for a size of 0.
            Assert.Equal(1f, LayoutMath.ComputeAntiAliasedCircleAlpha(5, 5, 10, 4f));
            Assert.Equal(0f, LayoutMath.ComputeAntiAliasedCircleAlpha(0, 0, 10, 4f));
            Assert.Equal(0.5f, LayoutMath.ComputeAntiAliasedCircleAlpha(8, 4, 9, 4f), Precision);
            Assert.Equal(0f, LayoutMath.ComputeAntiAliasedCircleAlpha(5, 5, 0, 4f));
        }

        [Fact]
        public void KnockoutImmunityHoldsWhileRecoveringThenDecaysAndRestartsOnRefresh()
        {
            var timer = new KnockoutImmunityTimer();
            // While the third argument is true the timer holds the full 3 s and is exact, even 5 s
            // later.
            TimerSnapshot recovering = timer.Update(true, EffectStateId.KnockoutImmunityStart, true, 3f, 0);
            Assert.Equal(3f, recovering.RemainingSeconds);
            Assert.False(recovering.IsEstimated);
            Assert.Equal(3f, timer.Update(true, EffectStateId.KnockoutImmunityStart, true, 3f, 5).RemainingSeconds);

            // Once that argument turns false at 6 the countdown starts from there as an estimate:
            // 3 at 6, then 3 − (7 − 6) = 2 at 7.
            TimerSnapshot recovered = timer.Update(true, EffectStateId.KnockoutImmunityStart, false, 3f, 6);
            Assert.Equal(3f, recovered.RemainingSeconds);
            Assert.True(recovered.IsEstimated);
            Assert.Equal(2f, timer.Update(true, EffectStateId.KnockoutImmunityStart, false, 3f, 7).RemainingSeconds, Precision);

            // A refresh at 7 restarts the count, so 7.5 reads 3 − 0.5 = 2.5; switching to the
            // repeat state id at 8 restarts it at 3, and by 20 only the floor constant is left.
            timer.NotifyRefreshed(7);
            Assert.Equal(2.5f, timer.Update(true, EffectStateId.KnockoutImmunityStart, false, 3f, 7.5).RemainingSeconds, Precision);
            Assert.Equal(3f, timer.Update(true, EffectStateId.KnockoutImmunityRepeat, false, 3f, 8).RemainingSeconds);
            Assert.Equal(KnockoutImmunityTimer.ActiveFloorSeconds, timer.Update(true, EffectStateId.KnockoutImmunityRepeat, false, 3f, 20).RemainingSeconds);
            // Once the first argument is false the snapshot is inactive.
            Assert.False(timer.Update(false, EffectStateId.KnockoutImmunityRepeat, false, 3f, 21).IsActive);
        }

        [Fact]
        public void RemoteKnockoutEstimateKeepsToTheStarBandAndLatchedMaximum()
        {
            var estimator = new RemoteKnockoutEstimator();
            // Starts at the 6 s maximum; at 1.4 a fourth argument of 3 holds the estimate to 3
            // rather than 6 − 1.4 = 4.6.
            Assert.Equal(6f, estimator.Update(true, 0, 6f, 0).RemainingSeconds);
            Assert.Equal(3f, estimator.Update(true, 1.4, 6f, 3).RemainingSeconds, Precision);
            // A paused update at 2.4 keeps 3, and the 0.5 s to 2.9 then takes it to 2.5, so the
            // span from 1.4 to 2.4 was not counted; at 3.0 a fourth argument of 6 lifts it to 5.
            Assert.Equal(3f, estimator.Update(true, 2.4, 6f, 0, isPaused: true).RemainingSeconds, Precision);
            Assert.Equal(2.5f, estimator.Update(true, 2.9, 6f, 0).RemainingSeconds, Precision);
            Assert.Equal(5f, estimator.Update(true, 3.0, 6f, 6).RemainingSeconds, Precision);

            // Going inactive clears the estimate, so becoming active at 10 starts again from the
            // full 6.
            Assert.False(estimator.Update(false, 4, 6f, 0).IsActive);
            Assert.Equal(6f, estimator.Update(true, 10, 6f, 0).RemainingSeconds);

            // The first maximum seen, 4, stays latched: a later 8 with a fourth argument of 6
            // still reads 4 with MaxDuration 4, and at 30 only the floor is left.
            var latched = new RemoteKnockoutEstimator();
            latched.Update(true, 0, 4f, 0);
            TimerSnapshot capped = latched.Update(true, 0.1, 8f, 6);
            Assert.Equal(4f, capped.RemainingSeconds);
            Assert.Equal(4f, capped.MaxDuration);
            Assert.Equal(RemoteKnockoutEstimator.ActiveFloorSeconds, latched.Update(true, 30, 8f, 0).RemainingSeconds);
        }

        [Fact]
        public void SpeedBoostSourcePrefersCoffeeThenTeeOffWithinTheirWindows()
        {
            // Coffee wins when its stamp lies inside its window (10 − 8.5 = 1.5 ≤ 2), or whenever
            // the first flag is set, whatever the stamps.
            Assert.Equal(SpeedBoostSource.Coffee, SpeedBoostSourceClassifier.Classify(false, 8.5, 2, true, 0, 1, 10));
            Assert.Equal(SpeedBoostSource.Coffee, SpeedBoostSourceClassifier.Classify(true, double.MinValue, 2, true, 0, 1, 10));
            // Coffee's stamp is 2.1 s old, past its 2 s window, so the tee-off stamp decides: 10 −
            // 9.5 = 0.5 still counts at a 0.5 s window, 0.6 does not, leaving KnockoutBoost.
            Assert.Equal(SpeedBoostSource.PerfectTeeOff, SpeedBoostSourceClassifier.Classify(false, 7.9, 2, false, 9.5, 0.5, 10));
            Assert.Equal(SpeedBoostSource.KnockoutBoost, SpeedBoostSourceClassifier.Classify(false, 7.9, 2, false, 9.4, 0.5, 10));
            // 10 − double.MinValue rounds to double.MaxValue, so a bare window check would pass;
            // the KnockoutBoost result shows a MinValue stamp counts as no stamp at all.
            Assert.Equal(SpeedBoostSource.KnockoutBoost, SpeedBoostSourceClassifier.Classify(false, double.MinValue, double.MaxValue, false, double.MinValue, double.MaxValue, 10));
        }

        [Fact]
        public void RemoteSpeedBoostBridgesSyncSkewAndCarriesRefreshes()
        {
            var graced = new RemoteSpeedBoostEstimator();
            // Played at 1.0, the boost survives an inactive update at 1.2: the first active update
            // at 1.4 counts from the effect, 5 − 0.4 = 4.6.
            graced.OnBoostEffectsPlayed(SpeedBoostSource.Coffee, 5f, 3f, 2f, 10f, 0f, 1.0);
            Assert.False(graced.Update(1.2, false, false, 5f, 10f).IsActive);
            Assert.Equal(4.6f, graced.Update(1.4, true, false, 5f, 10f).RemainingSeconds, Precision);

            var expired = new RemoteSpeedBoostEstimator();
            // Inactive until 1.6, this one does not carry over, and the boost first seen active at
            // 1.7 starts at Update's full 5.
            expired.OnBoostEffectsPlayed(SpeedBoostSource.KnockoutBoost, 5f, 3f, 2f, 10f, 0f, 1.0);
            Assert.False(expired.Update(1.6, false, false, 5f, 10f).IsActive);
            Assert.Equal(5f, expired.Update(1.7, true, false, 5f, 10f).RemainingSeconds);

            var upgraded = new RemoteSpeedBoostEstimator();
            // A boost already active at 10 reads Update's 8; after effects played at 10.3 it reads
            // 4.7, the third duration, 5, less the 0.3 s since the boost went active at 10.
            Assert.Equal(8f, upgraded.Update(10, true, false, 8f, 10f).RemainingSeconds);
            upgraded.OnBoostEffectsPlayed(SpeedBoostSource.KnockoutBoost, 8f, 3f, 5f, 10f, 0f, 10.3);
            Assert.Equal(4.7f, upgraded.Update(10.3, true, false, 8f, 10f).RemainingSeconds, Precision);

            var carried = new RemoteSpeedBoostEstimator();
            // Coffee at 0 runs down to 4 at 2; a second play at 2 lifts it to 9 rather than 6, a
            // paused update at 3 holds 9, and the unpaused second to 4 takes it to 8.
            carried.OnBoostEffectsPlayed(SpeedBoostSource.Coffee, 6f, 3f, 2f, 9f, 0f, 0);
            carried.Update(0, true, false, 6f, 9f);
            Assert.Equal(4f, carried.Update(2, true, false, 6f, 9f).RemainingSeconds, Precision);
            carried.OnBoostEffectsPlayed(SpeedBoostSource.Coffee, 6f, 3f, 2f, 9f, 0f, 2);
            Assert.Equal(9f, carried.Update(2, true, false, 6f, 9f).RemainingSeconds);
            Assert.Equal(9f, carried.Update(3, true, true, 6f, 9f).RemainingSeconds);
            Assert.Equal(8f, carried.Update(4, true, false, 6f, 9f).RemainingSeconds, Precision);
            // By 40 the estimate has run out and only the floor remains while the boost stays
            // active.
            Assert.Equal(RemoteSpeedBoostEstimator.ActiveFloorSeconds, carried.Update(40, true, false, 6f, 9f).RemainingSeconds);

            var team = new RemoteSpeedBoostEstimator();
            // 4.5 equals the third duration, 3, plus the 1.5 passed sixth.
            team.OnBoostEffectsPlayed(SpeedBoostSource.KnockoutBoost, 5f, 4f, 3f, 10f, 1.5f, 0);
            Assert.Equal(4.5f, team.Update(0, true, false, 5f, 10f).RemainingSeconds, Precision);

            var disabled = new RemoteSpeedBoostEstimator();
            // With 0 in the fifth slot, the tee-off play leaves Update's own 5.
            disabled.OnBoostEffectsPlayed(SpeedBoostSource.PerfectTeeOff, 5f, 4f, 3f, 0f, 0f, 0);
            Assert.Equal(5f, disabled.Update(0, true, false, 5f, 10f).RemainingSeconds);
        }

        [Fact]
        public void ShieldFreezeAndBurnProtectionCountFromTheirStamps()
        {
            var local = new ElectromagnetShieldTimer();
            // A local stamp gives an exact reading, 6 − (7 − 5) = 4; a local shield with the
            // double.MinValue stamp is marked estimated.
            TimerSnapshot exact = local.Update(true, true, 5, false, 7, 6f);
            Assert.Equal(4f, exact.RemainingSeconds);
            Assert.False(exact.IsEstimated);
            Assert.True(new ElectromagnetShieldTimer().Update(true, true, double.MinValue, false, 1, 6f).IsEstimated);

            // A remote shield starts at the full 6 when first seen at 20, reads 4 at 22, restarts
            // at 6 when the refresh flag is set at 23, is at the floor by 40, and starts over at 6
            // after an inactive update.
            var remote = new ElectromagnetShieldTimer();
            Assert.Equal(6f, remote.Update(true, false, double.MinValue, false, 20, 6f).RemainingSeconds);
            Assert.Equal(4f, remote.Update(true, false, double.MinValue, false, 22, 6f).RemainingSeconds);
            Assert.Equal(6f, remote.Update(true, false, double.MinValue, true, 23, 6f).RemainingSeconds);
            Assert.Equal(ElectromagnetShieldTimer.ActiveFloorSeconds, remote.Update(true, false, double.MinValue, false, 40, 6f).RemainingSeconds);
            Assert.False(remote.Update(false, false, double.MinValue, false, 41, 6f).IsActive);
            Assert.Equal(6f, remote.Update(true, false, double.MinValue, false, 42, 6f).RemainingSeconds);

            // The later of the two stamps counts, in either order: 4 − (9.5 − 7) = 1.5; with no
            // stamps and the last flag false the full 4 shows, and a stamp 15 s old shows 0.02
            // rather than going inactive.
            Assert.Equal(1.5f, FrozenTimerMath.Evaluate(true, 5, 7, 9.5, 4f, true).RemainingSeconds);
            Assert.Equal(1.5f, FrozenTimerMath.Evaluate(true, 7, 5, 9.5, 4f, true).RemainingSeconds);
            Assert.Equal(4f, FrozenTimerMath.Evaluate(true, double.MinValue, double.MinValue, 9.5, 4f, false).RemainingSeconds);
            Assert.Equal(0.02f, FrozenTimerMath.Evaluate(true, 5, double.MinValue, 20, 4f, true).RemainingSeconds);
            Assert.False(FrozenTimerMath.Evaluate(false, 5, 7, 9.5, 4f, true).IsActive);

            // 3 − (102 − 100) = 1 left; any of the four flags set, a missing stamp, exactly 3 s
            // elapsed, or a time before the stamp each give inactive.
            Assert.Equal(1f, BurnProtectionMath.Evaluate(false, false, false, false, 100, 102, 3f).RemainingSeconds);
            Assert.False(BurnProtectionMath.Evaluate(true, false, false, false, 100, 102, 3f).IsActive);
            Assert.False(BurnProtectionMath.Evaluate(false, true, false, false, 100, 102, 3f).IsActive);
            Assert.False(BurnProtectionMath.Evaluate(false, false, true, false, 100, 102, 3f).IsActive);
            Assert.False(BurnProtectionMath.Evaluate(false, false, false, true, 100, 102, 3f).IsActive);
            Assert.False(BurnProtectionMath.Evaluate(false, false, false, false, double.MinValue, 102, 3f).IsActive);
            Assert.False(BurnProtectionMath.Evaluate(false, false, false, false, 100, 103, 3f).IsActive);
            Assert.False(BurnProtectionMath.Evaluate(false, false, false, false, 100, 99, 3f).IsActive);
        }

        [Fact]
        public void EffectStateDefaultsIndexByIdAndFallBackToWhite()
        {
            // The definition table has one entry per state, and OrderedStates holds each id from 0
            // to StateCount − 1 exactly once.
            Assert.Equal(EffectStateDefaults.StateCount, EffectStateDefaults.Definitions.Length);
            Assert.Equal(Enumerable.Range(0, EffectStateDefaults.StateCount), EffectStateDefaults.OrderedStates.Select(id => (int)id).OrderBy(i => i));
            // For each id the definition sits at its own index, the cfg hex has no hash and parses
            // to the default colour, the display hex shares its red, green and blue, and the glyph
            // is the single character of a codepoint from the unique set.
            for (int i = 0; i < EffectStateDefaults.StateCount; i++)
            {
                var id = (EffectStateId)i;
                EffectStateDefinition definition = EffectStateDefaults.Definitions[i];
                Assert.Equal(id, definition.Id);
                Assert.True(HexColorParser.TryParse("#" + EffectStateDefaults.GetDefaultCfgHex(id), out RgbaColor cfgColor));
                Assert.Equal(EffectStateDefaults.GetDefaultColor(id), cfgColor);
                Assert.True(HexColorParser.TryParse(EffectStateDefaults.GetDefaultHex(id), out RgbaColor hexColor));
                Assert.Equal((cfgColor.R, cfgColor.G, cfgColor.B), (hexColor.R, hexColor.G, hexColor.B));
                Assert.Contains((uint)EffectStateDefaults.GetIconCodepoint(id), EffectStateDefaults.UniqueIconCodepoints);
                Assert.Equal(((char)EffectStateDefaults.GetIconCodepoint(id)).ToString(), EffectStateDefaults.GetIconGlyph(id));
            }

            // Ids outside the table, 99 and −1, fall back to white, use the number itself as the
            // config key, and have codepoint 0 with an empty glyph.
            foreach (EffectStateId unknown in new[] { (EffectStateId)99, (EffectStateId)(-1) })
            {
                Assert.Equal("#FFFFFF", EffectStateDefaults.GetDefaultHex(unknown));
                Assert.Equal("FFFFFFFF", EffectStateDefaults.GetDefaultCfgHex(unknown));
                Assert.Equal(new RgbaColor(255, 255, 255, 255), EffectStateDefaults.GetDefaultColor(unknown));
                Assert.Equal(((int)unknown).ToString(), EffectStateDefaults.GetConfigKey(unknown));
                Assert.Equal(0, EffectStateDefaults.GetIconCodepoint(unknown));
                Assert.Equal(string.Empty, EffectStateDefaults.GetIconGlyph(unknown));
            }
        }
    }
}

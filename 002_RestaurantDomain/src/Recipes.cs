/*
 * Computes recipe quantities as integers in millionths (Scale) and losses in basis points out of
 * 10000: net and yield come from gross through cold then hot loss, sale lines become sold
 * quantities, and component costs are summed. AverageTrials runs Validate first and relies on it
 * guaranteeing that each trial holds one measurement per item, in item order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Restaurant.Domain;
public static class Recipes
{
 public const long Scale=1000000;
 /// <summary>
 /// Scales value by numerator/denominator in decimal and adds half the denominator before
 /// truncating, so results round half up. For example, 1500 gross with 10% loss gives Round(1500,
 /// 9000, 10000) = 1350. A result too large for long throws.
 /// </summary>
 public static long Round(long value,long numerator,long denominator){if(value<0||numerator<0||denominator<=0)throw new ArgumentException("Некорректная норма закладки");return checked((long)(((decimal)value*numerator+denominator/2m)/denominator));}
 public static long Net(RecipeItem item)=>Round(item.GrossMicros,10000-item.ColdLossBp,10000);
 public static long Yield(RecipeItem item)=>Round(Net(item),10000-item.HotLossBp,10000);
 /// <summary>
 /// A weighed unit with a positive weight scales WeightMinor by 10000 for "kg" and by 1000
 /// otherwise. Any other line is Quantity times Scale.
 /// </summary>
 public static long SoldMicros(SaleLine line)=>Money.Weighed(line.Unit)&&line.WeightMinor is>0?checked(line.WeightMinor.Value*(line.Unit=="kg"?10000:1000)):checked(line.Quantity*Scale);
 public static long Cost(RecipeSnapshot recipe)=>recipe.Components.Sum(x=>Round(x.GrossMicros,x.CostMinorPerUnit,Scale));
 /// <summary>
 /// Each loss is derived from averaged weights: gross 2000 and net 1500 give Round(500, 10000,
 /// 2000) = 2500 bp. Validation keeps gross at least 1, while net may be 0, so the hot-loss
 /// division is guarded.
 /// </summary>
 public static RecipeInput AverageTrials(RecipeInput input){Validate(input);if(input.Trials is null or{Count:0})throw new ArgumentException("Добавьте хотя бы одну проработку.");var items=input.Items.Select((item,i)=>{var gross=Round(input.Trials.Sum(t=>t.Measurements[i].GrossMicros),1,input.Trials.Count);var net=Round(input.Trials.Sum(t=>t.Measurements[i].NetMicros),1,input.Trials.Count);var output=Round(input.Trials.Sum(t=>t.Measurements[i].YieldMicros),1,input.Trials.Count);return item with{GrossMicros=gross,ColdLossBp=(int)Round(gross-net,10000,gross),HotLossBp=net==0?0:(int)Round(net-output,10000,net)};}).ToList();return input with{Items=items};}
 /// <summary>
 /// Each item must set exactly one of IngredientId or RecipeVersionId. Trials may be null, but at
 /// most three are allowed.
 /// </summary>
 public static void Validate(RecipeInput input){if(input.BatchMicros is<1 or>Scale*1000||input.Items is null or{Count:<1}or{Count:>100}||input.Technology is null||input.Serving is null||input.Storage is null||input.Technology.Length>10000||input.Serving.Length>3000||input.Storage.Length>3000)throw new ArgumentException("Проверьте выход, состав и текст технологической карты");foreach(var item in input.Items){if(item?.IngredientId is null==item?.RecipeVersionId is null||item.GrossMicros is<1 or>Scale*1000||item.ColdLossBp is<0 or>10000||item.HotLossBp is<0 or>10000)throw new ArgumentException("Укажите продукт, брутто и потери от 0 до 100 %");}var trials=input.Trials;if(trials is{}&&trials.Count>3)throw new ArgumentException("Допускаются три этапа проработки.");foreach(var trial in trials ?? new List<RecipeTrial>()){if(trial is null||trial.Measurements is null||trial.Measurements.Count!=input.Items.Count||trial.Note is null||trial.Note.Length>300)throw new ArgumentException("Проверьте состав акта проработки.");foreach(var m in trial.Measurements){if(m is null||m.GrossMicros is<1 or>Scale*1000||m.NetMicros<0||m.NetMicros>m.GrossMicros||m.YieldMicros<0||m.YieldMicros>m.NetMicros)throw new ArgumentException("Нетто не превышает брутто, а выход не превышает нетто.");}}}
}

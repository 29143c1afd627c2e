namespace Restaurant.Domain;

/// <summary>A command-side stock-adjustment request for one ingredient.</summary>
public record StockInput(
    Guid CommandId, Guid IngredientId, string Kind, long QuantityMicros, string? Note);

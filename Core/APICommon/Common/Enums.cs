namespace APICommon.Common
{
    /// <summary>
    /// How a store charges for the lossless format relative to the lossy price. Names that stores spell
    /// differently share the value of the rule they follow.
    /// </summary>
    public enum LosslessChargeType
    {
        NotAvailable,
        Full,
        Additional,
        Fixed,
        Percent,
        BytesFromEnd,
        PriceMargin,
        PERCENT = Percent,
        SameAsLossy = Full,
        WholePrice = Full,
        OnWeightedPrice = Additional
    }

    /// <summary>
    /// Where a store's currency comes from: a fixed code, the user's choice, or the user's location.
    /// </summary>
    public enum CurrencyDefinitionTypes
    {
        Fixed,
        UserDefined,
        GeoSensitive,
        FIXED_ALWAYS = Fixed,
        AttributeValue = Fixed,
        Unset = Fixed,
        WhenSettingCurrencyOnSession = GeoSensitive,
        Settable = GeoSensitive
    }
}

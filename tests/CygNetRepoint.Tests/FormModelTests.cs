using CygNetRepoint;

namespace CygNetRepoint.Tests;

public class FormModelTests
{
    private static readonly FormState Valid = new(
        Domain: true,
        DomainIdText: " 5410 ",
        AddressesText: "srv1.example.com, 10.0.0.5;SRV1.example.com\r\nsrv2",
        ClearAll: true,
        Shortcuts: true,
        Scan: ScanStatus.Done,
        Found: [new FoundName("Old.One", 3), new FoundName("Left.Alone", 1, IsChecked: false), new FoundName("new.name", 2)],
        NewNameText: " New.Name ",
        Cache: true);

    [Fact]
    public void ValidStateGivesTheWholeRun()
    {
        var evaluation = FormModel.Evaluate(Valid);

        Assert.Empty(evaluation.Errors);
        Assert.True(evaluation.CanApply);
        var input = Assert.IsType<RepointInput>(evaluation.Input);
        Assert.Equal(RunParts.Domain | RunParts.Shortcuts | RunParts.Cache, input.Parts);
        Assert.Equal("5410", input.DomainId);
        Assert.Equal(["srv1.example.com", "10.0.0.5", "srv2"], input.Addresses);
        Assert.True(input.ClearAll);
        Assert.Equal(["Old.One"], input.Names);
        Assert.Equal("New.Name", input.NewName);
    }

    [Theory]
    [InlineData("", "srv1", true, "New.Name", (int)InputField.DomainId)]
    [InlineData("54a", "srv1", true, "New.Name", (int)InputField.DomainId)]
    [InlineData("5410", " ,; ", true, "New.Name", (int)InputField.Addresses)]
    [InlineData("5410", "srv1 bad!host", true, "New.Name", (int)InputField.Addresses)]
    [InlineData("5410", "srv1", false, "New.Name", (int)InputField.FoundNames)]
    [InlineData("5410", "srv1", true, "", (int)InputField.NewName)]
    [InlineData("5410", "srv1", true, "NoServer", (int)InputField.NewName)]
    public void EachFieldErrorStillLetsApplyShowIt(string domainId, string addresses, bool rowChecked, string newName,
        int field)
    {
        var state = Valid with
        {
            DomainIdText = domainId,
            AddressesText = addresses,
            Found = [new FoundName("Old.One", 3, rowChecked)],
            NewNameText = newName,
        };

        var evaluation = FormModel.Evaluate(state);

        Assert.Equal((InputField)field, Assert.Single(evaluation.Errors).Field);
        Assert.True(evaluation.CanApply);
        Assert.Null(evaluation.Input);
    }

    [Fact]
    public void NamedBadAddressIsInTheMessage()
    {
        var evaluation = FormModel.Evaluate(Valid with { AddressesText = "srv1 bad!host" });

        Assert.Contains("bad!host", Assert.Single(evaluation.Errors).Message);
    }

    [Fact]
    public void NoPartChosenCannotApply()
    {
        var evaluation = FormModel.Evaluate(Valid with { Domain = false, Shortcuts = false, Cache = false });

        Assert.Empty(evaluation.Errors);
        Assert.False(evaluation.CanApply);
        Assert.Null(evaluation.Input);
    }

    [Fact]
    public void PartNotChosenIsNotChecked()
    {
        var evaluation = FormModel.Evaluate(new FormState(false, "x", "", false, false, ScanStatus.Scanning, [], "", true));

        Assert.Empty(evaluation.Errors);
        Assert.Equal(RunParts.Cache, evaluation.Input?.Parts);
    }

    [Theory]
    [InlineData((int)ScanStatus.Scanning, 1, false)]
    [InlineData((int)ScanStatus.Failed, 1, false)]
    [InlineData((int)ScanStatus.Done, 0, false)]
    [InlineData((int)ScanStatus.Done, 1, true)]
    public void ShortcutsPartCanBeChosenOnlyOnceNamesWereFound(int scan, int names, bool canCheck)
    {
        var found = Enumerable.Repeat(new FoundName("Old.One", 1), names).ToList();

        var part = FormModel.ShortcutsPart((ScanStatus)scan, found);

        Assert.Equal(canCheck, part.CanCheck);
        Assert.Equal(canCheck, part.Message.Length == 0);
    }
}

using Xunit;

// Тесты частей пользуются общими значениями реестра и портами: по одному
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorlaRia.Shared.Protocol;
